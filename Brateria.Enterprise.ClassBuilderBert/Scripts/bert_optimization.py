"""BERT optimization script started by BertOptimizationProcessRunner.

Usage: bert_optimization.py --mode validate --request <request.json> --output <folder>

validate: runs the ONNX model of a ClassBuilder model version (onnx/model.onnx,
onnx/tokenizer.json, onnx/config.json with id2label) over the first maxDocuments
documents of a JSONL dataset (one {"id", "label", "text"} object a line) and writes
result.json and predictions.jsonl into the output folder. Needs numpy, onnxruntime
and tokenizers in the Python environment; without them the run ends in an error.
"""
import argparse
import json
import os
import sys


def load_json(path):
    with open(path, encoding="utf-8") as handle:
        return json.load(handle)


def read_documents(path, limit):
    documents = []
    with open(path, encoding="utf-8") as handle:
        for line in handle:
            if not line.strip():
                continue
            row = json.loads(line)
            documents.append(row)
            if len(documents) >= limit:
                break
    return documents


def validate(request, output):
    try:
        import numpy as np
        import onnxruntime as ort
        from tokenizers import Tokenizer
    except ImportError as error:
        raise SystemExit("validate needs numpy, onnxruntime and tokenizers in the Python environment: %s" % error)

    onnx_folder = os.path.join(request["modelFolder"], "onnx")
    config = load_json(os.path.join(onnx_folder, "config.json"))
    labels = [config["id2label"][str(index)] for index in range(len(config["id2label"]))]
    max_length = int(config.get("max_position_embeddings", 514)) - 2
    tokenizer = Tokenizer.from_file(os.path.join(onnx_folder, "tokenizer.json"))
    tokenizer.enable_truncation(max_length=min(max_length, 512))
    session = ort.InferenceSession(os.path.join(onnx_folder, "model.onnx"), providers=["CPUExecutionProvider"])
    input_names = {item.name for item in session.get_inputs()}

    documents = read_documents(request["datasetPath"], int(request.get("maxDocuments", 16)))
    if not documents:
        raise SystemExit("The dataset holds no documents: %s" % request["datasetPath"])
    predictions = []
    correct = 0
    for document in documents:
        encoding = tokenizer.encode(document.get("text") or "")
        feed = {"input_ids": np.array([encoding.ids], dtype=np.int64),
                "attention_mask": np.array([encoding.attention_mask], dtype=np.int64)}
        if "token_type_ids" in input_names:
            feed["token_type_ids"] = np.array([encoding.type_ids], dtype=np.int64)
        logits = session.run(None, {name: value for name, value in feed.items() if name in input_names})[0][0]
        probabilities = np.exp(logits - logits.max())
        probabilities = probabilities / probabilities.sum()
        best = int(probabilities.argmax())
        expected = document.get("label")
        correct += int(labels[best] == expected)
        predictions.append({"id": document.get("id"), "expectedLabel": expected, "predictedLabel": labels[best],
                            "confidence": float(probabilities[best])})

    with open(os.path.join(output, "predictions.jsonl"), "w", encoding="utf-8") as handle:
        for prediction in predictions:
            handle.write(json.dumps(prediction) + "\n")
    result = {"success": True, "mode": "validate", "modelFolder": request["modelFolder"], "labels": labels,
              "predictionCount": len(predictions), "accuracy": correct / len(predictions),
              "predictions": os.path.join(output, "predictions.jsonl")}
    with open(os.path.join(output, "result.json"), "w", encoding="utf-8") as handle:
        json.dump(result, handle, indent=2)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--mode", required=True)
    parser.add_argument("--request", required=True)
    parser.add_argument("--output", required=True)
    arguments = parser.parse_args()
    os.makedirs(arguments.output, exist_ok=True)
    if arguments.mode != "validate":
        raise SystemExit("Mode '%s' is not provided by this script; only 'validate' is." % arguments.mode)
    validate(load_json(arguments.request), arguments.output)


if __name__ == "__main__":
    main()
