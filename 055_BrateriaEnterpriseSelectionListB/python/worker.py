"""SelectionListBuilder worker, started by BuilderRunner.

Usage: runtime/python.exe -I -B worker.py --request <request.json>

Trains (train), calibrates (calibrate) and tests (test) selection-list models: a TF-IDF
vectorizer with a linear SVM, exported as tfidf.json, weights.npz and an ONNX model
(features -> scores, doubles) that SelectionListModel.ModelSnapshot loads with ONNX Runtime.
Writes the model folder (modelOutput), report.json and parity.json (the features, scores and
top three of sample texts, which BuilderRunner compares with the C# side before it publishes).
Prints one JSON object a line; a failure prints {"event": "error", ...} and exits 1.
Needs numpy, scikit-learn and onnx (Debian: python3-numpy, python3-sklearn, python3-onnx).
"""
import argparse
import hashlib
import json
import os
import shutil
import sys

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper
from sklearn.feature_extraction.text import TfidfVectorizer
from sklearn.svm import LinearSVC

UNMATCHED = "__SELECTIONLIST_UNMATCHED__"
PARITY_ROWS = 8


def emit(event, **values):
    print(json.dumps(dict(event=event, **values), ensure_ascii=False), flush=True)


def sha256(path):
    with open(path, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest()


def read_json(path):
    with open(path, encoding="utf-8") as handle:
        return json.load(handle)


def write_json(path, value):
    with open(path, "w", encoding="utf-8") as handle:
        json.dump(value, handle, ensure_ascii=False, indent=2)


def read_texts(records):
    texts = []
    for record in records:
        with open(record["textPath"], encoding="utf-8") as handle:
            texts.append(handle.read())
    return texts


class Model:
    """The TF-IDF vectorizer and linear SVM of one model folder (tfidf.json and weights.npz)."""

    def __init__(self, definition, coef, intercept):
        self.definition = definition
        self.classes = definition["classes"]
        self.coef = coef
        self.intercept = intercept
        self.vectorizer = TfidfVectorizer(
            analyzer=definition["analyzer"], ngram_range=tuple(definition["ngramRange"]),
            lowercase=definition["lowercase"], sublinear_tf=definition["sublinearTf"], norm=definition["norm"],
            token_pattern=definition["tokenPattern"], vocabulary=definition["vocabulary"], dtype=np.float64)
        self.vectorizer.idf_ = np.array(definition["idf"], dtype=np.float64)

    @staticmethod
    def load(folder):
        weights = np.load(os.path.join(folder, "weights.npz"))
        return Model(read_json(os.path.join(folder, "tfidf.json")), weights["coef"], weights["intercept"])

    def features(self, texts):
        return self.vectorizer.transform(texts).toarray()

    def scores(self, features):
        return features @ self.coef + self.intercept

    def rank(self, scores):
        """Best first; ties go to the lower class index, as in ModelSnapshot."""
        return sorted(range(len(scores)), key=lambda index: (-scores[index], index))


def train_model(request, texts, labels):
    classes = sorted(set(labels))
    vectorizer = TfidfVectorizer(lowercase=True, ngram_range=(1, 2), sublinear_tf=True, norm="l2", dtype=np.float64)
    features = vectorizer.fit_transform(texts)
    svm = LinearSVC(C=float(request["regularization"]), class_weight="balanced", max_iter=20000, random_state=0)
    svm.fit(features, labels)
    if list(svm.classes_) != classes:
        raise ValueError("Unexpected SVM classes.")
    coef, intercept = svm.coef_.T.astype(np.float64), svm.intercept_.astype(np.float64)
    if len(classes) == 2:
        # A two-class SVM has one decision function for the second class; the first gets its negative.
        coef, intercept = np.hstack([-coef, coef]), np.concatenate([-intercept, intercept])
    definition = {
        "modelId": request["versionId"], "classes": classes, "analyzer": "word", "ngramRange": [1, 2],
        "lowercase": True, "sublinearTf": True, "norm": "l2", "tokenPattern": vectorizer.token_pattern,
        "vocabulary": {term: int(index) for term, index in sorted(vectorizer.vocabulary_.items())},
        "idf": vectorizer.idf_.tolist(),
    }
    return Model(definition, coef, intercept)


def write_svm(model, folder):
    """tfidf.json, weights.npz and model.onnx; the ONNX metadata ties the model to this tfidf.json."""
    write_json(os.path.join(folder, "tfidf.json"), model.definition)
    np.savez(os.path.join(folder, "weights.npz"), coef=model.coef, intercept=model.intercept)
    size, count = model.coef.shape
    graph = helper.make_graph(
        [helper.make_node("MatMul", ["features", "coef"], ["product"]), helper.make_node("Add", ["product", "intercept"], ["scores"])],
        "selectionlist-svm",
        [helper.make_tensor_value_info("features", TensorProto.DOUBLE, ["N", size])],
        [helper.make_tensor_value_info("scores", TensorProto.DOUBLE, ["N", count])],
        [numpy_helper.from_array(model.coef, "coef"), numpy_helper.from_array(model.intercept, "intercept")])
    onnx_model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="SelectionListBuilder")
    helper.set_model_props(onnx_model, {"source_model_id": model.definition["modelId"], "tfidf_sha256": sha256(os.path.join(folder, "tfidf.json"))})
    onnx.checker.check_model(onnx_model)
    onnx.save(onnx_model, os.path.join(folder, "model.onnx"))


def write_parity(request, model, texts):
    rows = []
    for text in texts[:PARITY_ROWS]:
        features = model.features([text])
        scores = model.scores(features)[0]
        rows.append({"text": text, "features": features[0].tolist(), "scores": scores.tolist(),
                     "top3": [model.classes[index] for index in model.rank(scores)[:3]]})
    write_json(request["parity"], rows)


def predictions(model, texts):
    """(best label, best score, margin) of each text; a text without known terms gives no label."""
    features = model.features(texts)
    scores = model.scores(features)
    result = []
    for row, values in zip(features, scores):
        if not row.any():
            result.append((None, None, None))
            continue
        order = model.rank(values)
        result.append((model.classes[order[0]], float(values[order[0]]), float(values[order[0]] - values[order[1]])))
    return result


def binomial_error_upper_bound(errors, total, confidence):
    """One-sided Clopper-Pearson upper bound, computed as AcceptancePolicy.BinomialErrorUpperBound does."""
    if total <= 0 or errors == total:
        return 1.0
    alpha = 1 - confidence

    def cdf(p):
        log_p, log_q, log_choose, value = np.log(p), np.log(1 - p), 0.0, 0.0
        for i in range(errors + 1):
            if i > 0:
                log_choose += np.log(total - i + 1) - np.log(i)
            value += np.exp(log_choose + i * log_p + (total - i) * log_q)
        return min(1.0, value)

    low, high = errors / total, 1.0
    for _ in range(200):
        middle = (low + high) / 2
        if cdf(middle) > alpha:
            low = middle
        else:
            high = middle
    return high


def acceptance(request, **values):
    policy = {"calibrated": False, "certified": False, "reason": "NOT_CALIBRATED", "minimumScore": None, "minimumMargin": None,
              "maximumErrorRate": request["maximumErrorRate"], "confidenceLevel": request["confidenceLevel"],
              "calibrationDatasetId": None, "testDatasetId": None, "freshTest": False, "accepted": 0, "errors": 0, "errorUpperBound": None}
    policy.update(values)
    return policy


def thresholds(values):
    """At most 64 candidate thresholds: the observed values, thinned to quantiles on large sets."""
    values = sorted(set(values))
    return values if len(values) <= 64 else [values[int(i * (len(values) - 1) / 63)] for i in range(64)]


def calibrate(request, rows, labels):
    """The score and margin thresholds that accept the most calibration documents with an error bound within the limit."""
    scored = [(score, margin, label == expected) for (label, score, margin), expected in zip(rows, labels) if label is not None]
    best, bounds = None, {}
    for minimum_score in thresholds(score for score, _, _ in scored):
        for minimum_margin in thresholds(margin for _, margin, _ in scored):
            accepted = [correct for score, margin, correct in scored if score >= minimum_score and margin >= minimum_margin]
            count, errors = len(accepted), accepted.count(False)
            if count == 0 or (best is not None and count <= best[2]):
                continue
            if (errors, count) not in bounds:
                bounds[errors, count] = binomial_error_upper_bound(errors, count, request["confidenceLevel"])
            if bounds[errors, count] <= request["maximumErrorRate"]:
                best = (minimum_score, minimum_margin, count, errors, bounds[errors, count])
    if best is None:
        # No threshold is safe: the policy accepts nothing until a larger calibration set is imported.
        top = max([score for score, _, _ in scored], default=0.0)
        return acceptance(request, calibrated=True, reason="NO_SAFE_THRESHOLD", minimumScore=top + 1, minimumMargin=top + 1,
                          calibrationDatasetId=request["datasetId"])
    return acceptance(request, calibrated=True, reason="NOT_TESTED", minimumScore=best[0], minimumMargin=best[1],
                      calibrationDatasetId=request["datasetId"], accepted=best[2], errors=best[3], errorUpperBound=best[4])


def test(request, policy, rows, labels):
    if not policy["calibrated"]:
        raise ValueError("Calibrate the selected version before testing it.")
    accepted = [(label, expected) for (label, score, margin), expected in zip(rows, labels)
                if label is not None and score >= policy["minimumScore"] and margin >= policy["minimumMargin"]]
    errors = sum(1 for label, expected in accepted if label != expected)
    bound = binomial_error_upper_bound(errors, len(accepted), request["confidenceLevel"])
    fresh = bool(request["declaredTestIsTemporal"])
    certified = fresh and len(accepted) > 0 and bound <= request["maximumErrorRate"]
    reason = "CERTIFIED" if certified else "TEST_NOT_FRESH" if not fresh else "NO_ACCEPTED_TEST_DOCUMENTS" if not accepted else "ERROR_BOUND_EXCEEDED"
    return dict(policy, certified=certified, reason=reason, testDatasetId=request["datasetId"], freshTest=fresh,
                accepted=len(accepted), errors=errors, errorUpperBound=bound)


def write_manifest(request, folder, manifest):
    manifest["files"] = {name: sha256(os.path.join(folder, name)) for name in sorted(os.listdir(folder)) if name != "manifest.json"}
    write_json(os.path.join(folder, "manifest.json"), manifest)


def run(request):
    command, output = request["command"], request["modelOutput"]
    if request.get("hybrid"):
        raise ValueError("This worker trains SVM models only; switch off hybrid training (TrainHybrid) for this model root.")
    if command not in ("train", "calibrate", "test"):
        raise ValueError("Unsupported command: " + command)
    records = request["records"]
    texts, labels = read_texts(records), [record["label"] for record in records]
    os.makedirs(output)
    report = {"command": command, "versionId": request["versionId"], "datasetId": request["datasetId"], "documents": len(records),
              "labels": {label: labels.count(label) for label in sorted(set(labels))}}
    if command == "train":
        emit("progress", message="Training TF-IDF and linear SVM on %d documents." % len(records))
        model = train_model(request, texts, labels)
        write_svm(model, output)
        shutil.copyfile(request["catalog"], os.path.join(output, "catalog.json"))
        policy = acceptance(request)
        manifest = {"schema": 1, "modelId": model.definition["modelId"], "predictionMethod": "svm",
                    "trainingDatasetId": request["datasetId"], "trainingHashes": [record["textHash"] for record in records],
                    "regularization": request["regularization"], "calibrationDatasetId": None, "testDatasetId": None}
        fitted = predictions(model, texts)
        report["trainingAccuracy"] = sum(1 for (label, _, _), expected in zip(fitted, labels) if label == expected) / len(labels)
    else:
        source = request["source"]
        model = Model.load(source)
        manifest = read_json(os.path.join(source, "manifest.json"))
        if manifest["schema"] != 1:
            raise ValueError("This worker calibrates and tests SVM models only.")
        # The SVM files stay as they are; rules of a rules-only update are not carried into the new main model.
        for name in ("model.onnx", "tfidf.json", "weights.npz", "catalog.json"):
            shutil.copyfile(os.path.join(source, name), os.path.join(output, name))
        for key in ("workProcessRulesSha256", "workProcessSourceVersionId", "workProcessMainManifest"):
            manifest.pop(key, None)
        rows = predictions(model, texts)
        if command == "calibrate":
            policy = calibrate(request, rows, labels)
            manifest.update(calibrationDatasetId=request["datasetId"], testDatasetId=None)
        else:
            policy = test(request, read_json(os.path.join(source, "acceptance.json")), rows, labels)
            manifest["testDatasetId"] = request["datasetId"]
        report.update(sourceVersion=manifest["versionId"], sourceManifestSha256=request["sourceManifestHash"], acceptance=policy)
    manifest.update(versionId=request["versionId"], textProfile=request["textProfile"], allowAutomaticAcceptance=False)
    write_json(os.path.join(output, "acceptance.json"), policy)
    write_manifest(request, output, manifest)
    write_parity(request, model, texts)
    write_json(request["report"], report)
    emit("completed", command=command, versionId=request["versionId"])


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--request", required=True)
    try:
        run(read_json(parser.parse_args().request))
    except Exception as error:
        emit("error", message="%s: %s" % (type(error).__name__, error))
        sys.exit(1)


if __name__ == "__main__":
    main()
