"""SelectionListBuilder worker, started by BuilderRunner.

Usage: runtime/python.exe -I -B worker.py --request <request.json>

Commands: train, calibrate, test, refit-hybrid and group. A model is a TF-IDF vectorizer with a
linear SVM, exported as tfidf.json, weights.npz and an ONNX model (features -> scores, doubles)
that SelectionListModel.ModelSnapshot loads with ONNX Runtime. A hybrid model adds hybrid.json:
a logistic re-ranking of the eight best SVM labels over SVM and catalog-matching features
("catalog-svm-top8-logistic-v1"), fitted on out-of-fold SVM scores and the catalog evidence
BuilderHybrid computed for each document. Besides the model folder (modelOutput) it writes
report.json, parity.json (features, scores and top three of sample texts) and, for hybrid
models, the hybrid parity rows, which BuilderRunner compares with the C# side before it
publishes. "group" and automatic training groups write grouping.json: documents whose word
3-5-gram TF-IDF vectors are at least groupingSimilarity alike (complete link) form one group.
Prints one JSON object a line; a failure prints {"event": "error", ...} and exits 1.
Needs numpy, scikit-learn and onnx (Debian: python3-numpy, python3-sklearn, python3-onnx).
"""
import argparse
import hashlib
import json
import math
import os
import shutil
import sys

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper
from sklearn.cluster import AgglomerativeClustering
from sklearn.feature_extraction.text import TfidfVectorizer
from sklearn.linear_model import LogisticRegression
from sklearn.model_selection import GroupKFold
from sklearn.preprocessing import StandardScaler
from sklearn.svm import LinearSVC

PARITY_ROWS = 8
HYBRID_ALGORITHM = "catalog-svm-top8-logistic-v1"
CATALOG_ALGORITHM = "brateria-catalog-content-v1"
GROUPING_ALGORITHM = "training-word3-5-tfidf-complete-link-v1"
SHORTLIST = 8
CATALOG_FEATURES = ["svm_score", "svm_rank", "svm_gap", "catalog_present", "catalog_reciprocal_rank", "catalog_raw",
                    "catalog_positive", "catalog_unique", "catalog_content", "catalog_required", "catalog_margin"]
SIGNAL_FEATURES = ["additional_support", "additional_oppose", "additional_structured"]
SVM_FILES = ("model.onnx", "tfidf.json", "weights.npz", "catalog.json")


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


def rank(scores):
    """Best first; ties go to the lower index, as in ModelSnapshot."""
    return sorted(range(len(scores)), key=lambda index: (-scores[index], index))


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


def fit_svm(texts, labels, regularization, model_id):
    classes = sorted(set(labels))
    vectorizer = TfidfVectorizer(lowercase=True, ngram_range=(1, 2), sublinear_tf=True, norm="l2", dtype=np.float64)
    features = vectorizer.fit_transform(texts)
    svm = LinearSVC(C=float(regularization), class_weight="balanced", max_iter=20000, random_state=0)
    svm.fit(features, labels)
    coef, intercept = svm.coef_.T.astype(np.float64), svm.intercept_.astype(np.float64)
    if len(classes) == 2:
        # A two-class SVM has one decision function for the second class; the first gets its negative.
        coef, intercept = np.hstack([-coef, coef]), np.concatenate([-intercept, intercept])
    definition = {
        "modelId": model_id, "classes": classes, "analyzer": "word", "ngramRange": [1, 2],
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
                     "top3": [model.classes[index] for index in rank(scores)[:3]]})
    write_json(request["parity"], rows)


def candidates(names, classes, scores, evidence):
    """The shortlist of the eight best SVM labels with the named features of each, as HybridRanker computes them."""
    evidence = evidence or {}
    catalog = {item["label"]: item for item in evidence.get("candidates") or []}
    signals = evidence.get("additionalSignals") or {}
    additional = {item["label"]: item for item in signals.get("candidates") or []} if signals.get("mode") == "features" else {}
    order = rank(scores)[:SHORTLIST]
    top = scores[order[0]]
    result = []
    for position, index in enumerate(order):
        c, a = catalog.get(classes[index]), additional.get(classes[index])
        values = {
            "svm_score": scores[index], "svm_rank": position + 1, "svm_gap": top - scores[index],
            "catalog_present": 0 if c is None else 1, "catalog_reciprocal_rank": 0 if c is None else 1.0 / c["rank"],
            "catalog_raw": c["raw"] if c else 0, "catalog_positive": c["positive"] if c else 0,
            "catalog_unique": c["unique"] if c else 0, "catalog_content": c["content"] if c else 0,
            "catalog_required": 1 if c and c["required"] else 0, "catalog_margin": evidence["margin"] if c and c["rank"] == 1 else 0,
            "additional_support": a["support"] if a else 0, "additional_oppose": a["oppose"] if a else 0,
            "additional_structured": a["structuredSupport"] if a else 0,
        }
        result.append((classes[index], position, [float(values[name]) for name in names]))
    return result


def hybrid_rank(parameters, classes, scores, evidence):
    """Labels, logistic scores and features best first; ties keep the SVM order."""
    rows = []
    for label, position, features in candidates(parameters["features"], classes, scores, evidence):
        z = parameters["intercept"]
        for value, coef, mean, scale in zip(features, parameters["coef"], parameters["mean"], parameters["scale"]):
            z += coef * ((value - mean) / scale)
        rows.append((label, position, 1.0 / (1.0 + math.exp(-min(max(z, -500), 500))), features))
    rows.sort(key=lambda row: (-row[2], row[1]))
    return [row[0] for row in rows], [row[2] for row in rows], [row[3] for row in rows]


def predictions(model, texts, hybrid=None, evidence=None):
    """(best label, best score, margin) of each text, by SVM or hybrid ranking; a text without known terms gives no label."""
    features = model.features(texts)
    result = []
    for index, (row, scores) in enumerate(zip(features, model.scores(features))):
        if not row.any():
            result.append((None, None, None))
            continue
        if hybrid is None:
            order = rank(scores)
            labels, values = [model.classes[i] for i in order], [float(scores[i]) for i in order]
        else:
            labels, values, _ = hybrid_rank(hybrid, model.classes, list(scores), evidence[index])
        result.append((labels[0], values[0], values[0] - values[1]))
    return result


def group_documents(request, records, texts):
    """grouping.json beside the report: declared groups stay; other documents join the declared group of their cluster, or form one."""
    try:
        vectors = TfidfVectorizer(ngram_range=(3, 5), sublinear_tf=True, dtype=np.float64).fit_transform(texts)
        distance = np.clip(1 - (vectors @ vectors.T).toarray(), 0, None)
    except ValueError:
        # No document has three words in a row: every document is a group of its own.
        distance = np.ones((len(texts), len(texts))) - np.eye(len(texts))
    clusters = AgglomerativeClustering(n_clusters=None, metric="precomputed", linkage="complete",
                                       distance_threshold=1 - request["groupingSimilarity"]).fit_predict(distance) if len(texts) > 1 else [0]
    members = {}
    for record, cluster in zip(records, clusters):
        members.setdefault(cluster, []).append(record)
    assignments = []
    for cluster in members.values():
        declared = sorted({record["groupId"] for record in cluster if record.get("groupId")})
        automatic = declared[0] if len(declared) == 1 else "auto-" + hashlib.sha256("\n".join(sorted(r["id"] for r in cluster)).encode()).hexdigest()[:16]
        assignments += [{"id": r["id"], "textHash": r["textHash"], "declaredGroupId": r.get("groupId"), "groupId": r.get("groupId") or automatic} for r in cluster]
    assignments.sort(key=lambda item: item["id"])
    analysis = hashlib.sha256(("%s\n%s\n%r" % (GROUPING_ALGORITHM, request["datasetId"], request["groupingSimilarity"])).encode()).hexdigest()
    path = os.path.join(os.path.dirname(request["report"]), "grouping.json")
    write_json(path, {"algorithm": GROUPING_ALGORITHM, "datasetId": request["datasetId"], "similarity": request["groupingSimilarity"],
                      "analysisId": analysis, "groups": len({a["groupId"] for a in assignments}), "assignments": assignments})
    return {a["id"]: a["groupId"] for a in assignments}, {"algorithm": GROUPING_ALGORITHM, "analysisId": analysis, "reportHash": sha256(path)}


def fit_hybrid(request, model, texts, labels, records, groups, grouping):
    """hybrid.json: the logistic re-ranking fitted on out-of-fold SVM scores (folds keep each group together)."""
    preview = read_json(request["evidencePreview"])
    evidence = {row["id"]: row["evidence"] for row in preview["rows"]}
    signals = preview.get("additionalSignalMode")
    names = CATALOG_FEATURES + (SIGNAL_FEATURES if signals == "features" else [])
    folds = min(5, len(set(groups)))
    if folds < 2:
        raise ValueError("Hybrid training needs documents of at least two groups.")
    scores = np.zeros((len(texts), len(model.classes)))
    for train, held in GroupKFold(n_splits=folds).split(texts, labels, groups):
        fold_labels = [labels[i] for i in train]
        if len(set(fold_labels)) < 2:
            continue
        fold = fit_svm([texts[i] for i in train], fold_labels, request["regularization"], "fold")
        fold_scores = fold.scores(fold.features([texts[i] for i in held]))
        for row, index in zip(fold_scores, held):
            # A label the fold did not see scores below every label it did.
            known = dict(zip(fold.classes, row))
            scores[index] = [known.get(label, min(row) - 1) for label in model.classes]
    x, y = [], []
    for index, record in enumerate(records):
        for label, _, features in candidates(names, model.classes, list(scores[index]), evidence[record["id"]]):
            x.append(features)
            y.append(1 if label == labels[index] else 0)
    scaler = StandardScaler().fit(x)
    logistic = LogisticRegression(max_iter=1000).fit(scaler.transform(x), y)
    families = {}
    for label, group in zip(labels, groups):
        families.setdefault(label, set()).add(group)
    parameters = {
        "schema": 1, "modelId": request["versionId"], "algorithm": HYBRID_ALGORITHM, "catalogAlgorithm": CATALOG_ALGORITHM,
        "catalogSha256": preview["catalogHash"], "intercept": float(logistic.intercept_[0]), "classes": model.classes, "features": names,
        "mean": scaler.mean_.tolist(), "scale": scaler.scale_.tolist(), "coef": logistic.coef_[0].tolist(),
        "counts": {label: labels.count(label) for label in model.classes}, "families": {label: len(families.get(label, ())) for label in model.classes},
        "trainingGrouping": grouping, "additionalSignalsSha256": preview.get("additionalSignalHash"), "additionalSignalsMode": signals,
    }
    hybrid_top = [hybrid_rank(parameters, model.classes, list(scores[i]), evidence[r["id"]])[0][0] for i, r in enumerate(records)]
    report = {"folds": folds, "outOfFoldSvmAccuracy": float(np.mean([model.classes[rank(s)[0]] == l for s, l in zip(scores, labels)])),
              "outOfFoldHybridAccuracy": float(np.mean([top == label for top, label in zip(hybrid_top, labels)])), "features": names}
    return parameters, report


def write_hybrid_parity(request, model, parameters):
    rows = []
    for control in read_json(request["evidencePreview"])["controls"]:
        labels, scores, features = hybrid_rank(parameters, model.classes, list(model.scores(model.features([control["text"]]))[0]), control["evidence"])
        rows.append({"text": control["text"], "pages": control["pages"], "labels": labels, "top3": labels[:3], "scores": scores, "features": features})
    write_json(request["hybridParity"], rows)


def binomial_error_upper_bound(errors, total, confidence):
    """One-sided Clopper-Pearson upper bound, computed as AcceptancePolicy.BinomialErrorUpperBound does."""
    if total <= 0 or errors == total:
        return 1.0
    alpha = 1 - confidence

    def cdf(p):
        log_p, log_q, log_choose, value = math.log(p), math.log(1 - p), 0.0, 0.0
        for i in range(errors + 1):
            if i > 0:
                log_choose += math.log(total - i + 1) - math.log(i)
            value += math.exp(log_choose + i * log_p + (total - i) * log_q)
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


def write_manifest(folder, manifest):
    manifest["files"] = {name: sha256(os.path.join(folder, name)) for name in sorted(os.listdir(folder)) if name != "manifest.json"}
    write_json(os.path.join(folder, "manifest.json"), manifest)


def run(request):
    command, output = request["command"], request["modelOutput"]
    if command not in ("train", "calibrate", "test", "refit-hybrid", "group"):
        raise ValueError("Unsupported command: " + command)
    records = request["records"]
    texts, labels = read_texts(records), [record["label"] for record in records]
    report = {"command": command, "versionId": request["versionId"], "datasetId": request["datasetId"], "documents": len(records),
              "labels": {label: labels.count(label) for label in sorted(set(labels))}}
    groups, grouping = [record.get("groupId") or record["id"] for record in records], None
    if command == "group" or request.get("autoGroupTraining"):
        assigned, grouping = group_documents(request, records, texts)
        groups = [assigned[record["id"]] for record in records]
        report["groups"] = len(set(groups))
    if command == "group":
        write_json(request["report"], report)
        emit("completed", command=command, versionId=request["versionId"])
        return
    os.makedirs(output)
    hybrid = None
    if command == "train":
        emit("progress", message="Training TF-IDF and linear SVM on %d documents." % len(records))
        model = fit_svm(texts, labels, request["regularization"], request["versionId"])
        write_svm(model, output)
        shutil.copyfile(request["catalog"], os.path.join(output, "catalog.json"))
        manifest = {"schema": 1, "modelId": request["versionId"], "predictionMethod": "svm",
                    "trainingDatasetId": request["datasetId"], "trainingHashes": [record["textHash"] for record in records],
                    "regularization": request["regularization"]}
        report["trainingAccuracy"] = float(np.mean([label == expected for (label, _, _), expected in zip(predictions(model, texts), labels)]))
    else:
        source = request["source"]
        model, manifest = Model.load(source), read_json(os.path.join(source, "manifest.json"))
        # The SVM and catalog files stay as they are; rules of a rules-only update are not carried into a new main model.
        names = SVM_FILES if command == "refit-hybrid" else [name for name in manifest["files"] if name not in ("acceptance.json", "work-process-rules.json")]
        for name in names:
            shutil.copyfile(os.path.join(source, name), os.path.join(output, name))
        for key in ("workProcessRulesSha256", "workProcessSourceVersionId", "workProcessMainManifest"):
            manifest.pop(key, None)
        report.update(sourceVersion=manifest["versionId"], sourceManifestSha256=request["sourceManifestHash"])
    if request.get("hybrid") and command in ("train", "refit-hybrid"):
        emit("progress", message="Fitting the hybrid ranking on out-of-fold SVM scores.")
        hybrid, report["hybrid"] = fit_hybrid(request, model, texts, labels, records, groups, grouping)
        write_json(os.path.join(output, "hybrid.json"), hybrid)
        shutil.copyfile(request["matchingCatalog"], os.path.join(output, "matching-catalog.json"))
        if request.get("additionalSignals"):
            shutil.copyfile(request["additionalSignals"], os.path.join(output, "additional-signals.json"))
        schema = 4 if request.get("additionalSignals") else 3 if command == "refit-hybrid" else 2
        if command == "refit-hybrid":
            manifest.update(svmModelId=manifest.get("svmModelId") or manifest["modelId"], sourceVersionId=manifest["versionId"],
                            sourceManifestSha256=request["sourceManifestHash"])
        elif schema == 4:
            manifest["svmModelId"] = request["versionId"]
        manifest.update(schema=schema, modelId=request["versionId"], predictionMethod="hybrid")
    elif request.get("hybrid"):
        hybrid = read_json(os.path.join(request["source"], "hybrid.json"))
    if command in ("calibrate", "test"):
        evidence = None
        if hybrid is not None:
            rows = {row["id"]: row["evidence"] for row in read_json(request["evidencePreview"])["rows"]}
            evidence = [rows[record["id"]] for record in records]
        rows = predictions(model, texts, hybrid, evidence)
        if command == "calibrate":
            policy = calibrate(request, rows, labels)
            manifest.update(calibrationDatasetId=request["datasetId"], testDatasetId=None)
        else:
            policy = test(request, read_json(os.path.join(request["source"], "acceptance.json")), rows, labels)
            manifest["testDatasetId"] = request["datasetId"]
        report["acceptance"] = policy
    else:
        policy = acceptance(request)
        manifest.update(calibrationDatasetId=None, testDatasetId=None)
    manifest.update(versionId=request["versionId"], textProfile=request["textProfile"], allowAutomaticAcceptance=False)
    write_json(os.path.join(output, "acceptance.json"), policy)
    write_manifest(output, manifest)
    write_parity(request, model, texts)
    if hybrid is not None:
        write_hybrid_parity(request, model, hybrid)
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
