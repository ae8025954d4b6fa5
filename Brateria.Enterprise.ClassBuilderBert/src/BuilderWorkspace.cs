/*
 * Manages a model root on disk. It creates the root from a base model, imports labelled training
 * text one document or one batch at a time, trains, and publishes or imports model versions. It
 * also switches, rolls back and evaluates the "active" version. Mutating operations take a
 * ClassBuilderModelRootLease on the root, and activation also holds an exclusive handle on
 * models/.activation.lock. Files are written to a temporary path and then published, and folders
 * are built under dot-prefixed names before one Directory.Move, so Versions, which skips dot
 * names, never lists half-built folders. Activation writes a journal first, which RecoverLocked
 * replays after an interruption.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert;

public static partial class BuilderWorkspace
{
    /// <summary>
    /// Holds what RecoverLocked needs to undo an activation: the staged copy, the backup path for
    /// the old active folder, and whether one existed. It also keeps the earlier models-level
    /// training state and previous.json texts; a null text makes RestoreText delete that file.
    /// </summary>
    private sealed record ActivationJournal(string Staged,string Backup,bool HadActive,string? OldState,string? Previous);

    /// <summary>
    /// Models-level copy of the active version's .training-state.json; each activation overwrites
    /// it from the new active folder or deletes it.
    /// </summary>
    private const string State="optimized-training-state.json";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and enums are written as
    /// strings; every JSON read and write here uses these options so settings and journals
    /// round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true,Converters={new JsonStringEnumConverter()}};

    /// <summary>
    /// Serializes to a uniquely named .tmp sibling as UTF-8 without BOM, then publishes it over the
    /// target. If serializing or writing throws, PublishFile is not reached and the finally removes
    /// the leftover temp.
    /// </summary>
    public static void WriteJson(string file,object value){Directory.CreateDirectory(Path.GetDirectoryName(file)!);var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(value,Json),new UTF8Encoding(false));PublishFile(tmp,file);}finally{if(File.Exists(tmp))File.Delete(tmp);}}

    public static ModelSettings Load(string root)
    {string? error=null; var loader=new ModelSettingsLoader(new InlineProgress(m=>error=m.Text));
        if(!loader.TryLoadFromModelRoot(root,out var s,allowEmptyCatalog:true,strictCatalog:true))
            throw new InvalidDataException(error??"Cannot read model settings.");
        s.PublishCandidates=true; return s;
    }

    public static void Save(string root,ModelSettings settings)
    {settings.PublishCandidates=true; settings.OptimizationRecipe?.Validate();
        if(settings.OptimizationRecipe is not{ConvertToOnnx:true}) throw new InvalidDataException("A modern recipe with ONNX export enabled is required.");
        if(settings.Device is not("CPU"or"GPU")) throw new InvalidDataException("Device must be CPU or GPU.");
        settings.ValidateTrainingTimeout(); ValidateCatalog(root,settings.CatalogLabels);foreach(var l in settings.CatalogLabels)ValidateLabel(l);
        var path=Path.Combine(root,"settings.json");
        if(File.Exists(path)){var old=JsonSerializer.Deserialize<ModelSettings>(File.ReadAllText(path),Json)!;
            // Once models/active exists, the stored labels must match the new ones in exact order
            // and case, so a saved catalog cannot drift away from an activated model.
            if(Directory.Exists(Path.Combine(root,"models","active")) && !old.CatalogLabels.SequenceEqual(settings.CatalogLabels,StringComparer.Ordinal))
               throw new InvalidOperationException("The label order is fixed after activation. Create a new model root to change labels.");}
        // Round-tripping through JSON yields separate objects, so the path rewrite below does not
        // alter the caller's settings.
        var persisted=JsonSerializer.Deserialize<ModelSettings>(JsonSerializer.Serialize(settings,Json),Json)!;
        // An absolute base model path inside the root is stored relative, e.g. root C:\m with
        // C:\m\models\base becomes models\base.
        if(Path.IsPathFullyQualified(persisted.OptimizationRecipe!.BaseModelPath) && ClassBuilderModelLayout.IsPathWithin(persisted.OptimizationRecipe.BaseModelPath,root,includeRoot:true))
            persisted.OptimizationRecipe.BaseModelPath=Path.GetRelativePath(root,persisted.OptimizationRecipe.BaseModelPath);
        WriteJson(path,persisted);
    }

    public static void Create(string root,string baseModel,IReadOnlyList<string> labels)
    {root=Path.GetFullPath(root);baseModel=Path.GetFullPath(baseModel);if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("Choose an empty model root.");
        BertOptimizedTrainingCoordinator.ValidateTransformersModel(baseModel,"base model");
        if(ClassBuilderModelLayout.IsPathWithin(root,baseModel,includeRoot:true)||ClassBuilderModelLayout.IsPathWithin(baseModel,root,includeRoot:true))
            throw new IOException("Base model and new model root must be separate folders.");
        // The base model path is stored relative as models/base, matching the copy made below.
        var settings=new ModelSettings{CatalogLabels=labels.ToList(),MaximumTrainEventSeconds=3600,OptimizationRecipe=new(){BaseModelPath="models/base",ConvertToOnnx=true}};
        ValidateCatalog(root,labels);foreach(var l in labels)ValidateLabel(l);
        // One incoming folder is created per label because imported text is stored under a folder
        // named after its label.
        Directory.CreateDirectory(root);CopyFolder(baseModel,Path.Combine(root,"models","base"));foreach(var label in labels)Directory.CreateDirectory(Path.Combine([root,"data","incoming","training_data",label]));
        EnsureActivationMarker(root);Save(root,settings);
    }

    public static string ImportText(string root,string label,string text,string? suggestion=null,double? confidence=null)
    {var settings=Load(root);ValidateLabel(label);if(!settings.CatalogLabels.Contains(label,StringComparer.Ordinal))throw new InvalidDataException("Document label is not in this model's catalog: "+label);
        if(string.IsNullOrWhiteSpace(text))throw new InvalidDataException("Empty documents cannot be used for training.");
        using var _=ClassBuilderModelRootLease.Acquire(root,"import");
        // Content addressing: the file name is the lowercase SHA-256 hex of the UTF-8 text, so
        // identical text under the same label lands on the same file.
        var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var trainingDataRoot=Path.Combine(root,"data","incoming","training_data");
        // Searches every subfolder, including batch folders from ImportBatch; a match's parent
        // folder name is its label, and any other label rejects the import.
        foreach(var file in Directory.Exists(trainingDataRoot)?Directory.EnumerateFiles(trainingDataRoot,hash+".txt",SearchOption.AllDirectories):[])
            if(!string.Equals(Path.GetFileName(Path.GetDirectoryName(file)),label,StringComparison.Ordinal))throw new InvalidDataException("This document has already been imported with a different label.");
        var target=Path.Combine(trainingDataRoot,label,hash+".txt");Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The feedback sidecar is written only for a non-blank suggestion with a finite confidence
        // in [0,1]; matchesCorrection ignores case, so "Invoice" against "invoice" is true.
        if(!string.IsNullOrWhiteSpace(suggestion)&&confidence is{} value&&double.IsFinite(value)&&value is>=0 and<=1)WriteJson(target+".feedback.json",new{schemaVersion=1,suggestedLabel=suggestion,confidence=value,matchesCorrection=suggestion.Equals(label,StringComparison.OrdinalIgnoreCase)});
        var tmp=target+".tmp";File.WriteAllText(tmp,text,new UTF8Encoding(false));PublishFile(tmp,target);return target;
    }

    public static async Task<BertOptimizedTrainingResult> TrainAsync(string root,string python,IProgress<ProgressMessage>progress,CancellationToken ct)
    {using var lease=ClassBuilderModelRootLease.Acquire(root,"training");EnsureActivationMarker(root);Recover(root);var s=Load(root);if(s.CatalogLabels.Count==0)return new(false,false,"Import a golden set with at least two labels before training.",null,null);
        // GPU maps to "Cuda" and anything else to "Cpu"; Save already limits Device to CPU or GPU.
        s.OptimizationRecipe!.TrainingDevice=s.Device=="GPU"?"Cuda":"Cpu";
        var options=new ClassBuilderBertOptions{PythonExecutable=Path.GetFullPath(python),Device=s.Device,RequirePortableModelPaths=false};
        return await new BertOptimizedTrainingCoordinator(options,progress).ProcessModelAsync(s,ct);
    }

    internal static string PublishCandidate(ModelSettings settings,string candidate,object nextState,string eventHash)
    {BertOptimizedTrainingCoordinator.ValidateCandidate(candidate,true);WriteJson(Path.Combine(candidate,".training-state.json"),nextState);
        // Needs eventHash to have at least 24 characters, otherwise the range slice throws; an
        // existing folder with the same name makes the later move fail.
        var name="version_"+eventHash[..24];WriteJson(Path.Combine(candidate,".version.json"),new{name,createdUtc=DateTime.UtcNow});
        // ToDictionary is materialized before .files.json is written, so the manifest never lists
        // itself.
        var files=Directory.EnumerateFiles(candidate,"*",SearchOption.AllDirectories).ToDictionary(p=>Path.GetRelativePath(candidate,p),HashFile);WriteJson(Path.Combine(candidate,".files.json"),files);
        var final=Path.Combine(settings.ModelRootFolder,name);Directory.Move(candidate,final);return final;
    }

    public static IReadOnlyList<BuilderVersion> Versions(string root)
    {var models=ClassBuilderModelLayout.ResolveModelsFolder(root);if(!Directory.Exists(models))return[];return Directory.EnumerateDirectories(models).Where(p=>File.Exists(Path.Combine(p,"onnx","model.onnx")))
        .Where(p=>!Path.GetFileName(p).StartsWith('.')).OrderByDescending(p=>Path.GetFileName(p)).Select(p=>new BuilderVersion(Path.GetFileName(p),p,Path.GetFileName(p).Equals("active",StringComparison.OrdinalIgnoreCase),ReadOptional(ClassBuilderModelLayout.ResolveManifestPath(p))??"No manifest")).ToArray();}

    public static string ImportModel(string root,string source)
    {using var _=ClassBuilderModelRootLease.Acquire(root,"import model");EnsureActivationMarker(root);var c=BertModelContractInspector.InspectActiveModelFolder(source);ValidateCatalogOrder(c,Load(root).CatalogLabels);
        var models=ClassBuilderModelLayout.ResolveModelsFolder(root);if(ClassBuilderModelLayout.IsPathWithin(source,root,true))throw new IOException("Choose a model outside the destination root.");
        // The dot-prefixed staging name hides the copy from Versions. Opening and disposing a
        // snapshot checks that it loads, and any copied .files.json is ignored so the new manifest
        // hashes the copied bytes.
        var staged=Path.Combine(models,".import-"+Guid.NewGuid().ToString("N"));CopyFolder(source,staged);using(new BertModelSnapshot(root,Path.GetFileName(staged))){}var files=Directory.EnumerateFiles(staged,"*",SearchOption.AllDirectories).Where(p=>Path.GetFileName(p)!=".files.json").ToDictionary(p=>Path.GetRelativePath(staged,p),HashFile);
        // The name combines a UTC millisecond timestamp with eight random hex characters, so two
        // imports in the same millisecond still get different folders.
        WriteJson(Path.Combine(staged,".files.json"),files);var name="import_"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"_"+Guid.NewGuid().ToString("N")[..8];Directory.Move(staged,Path.Combine(models,name));return name;
    }

    public static void Activate(string root,string version)
    {using var _=ClassBuilderModelRootLease.Acquire(root,"activation");ActivateLocked(root,version);}

    internal static void ActivateLocked(string root,string version)
    {if(version=="active"||version!=Path.GetFileName(version)||version is "."or"..")throw new ArgumentException("Select a fixed model version.");
        EnsureActivationMarker(root);
        // The exclusive handle lasts for the rest of the method. RecoverLocked runs first so an
        // earlier interrupted journal is replayed rather than overwritten.
        using var exclusive=ExclusiveActivation(root);RecoverLocked(root);var models=ClassBuilderModelLayout.ResolveModelsFolder(root);var source=Path.Combine(models,version);var target=Path.Combine(models,"active");
        // All checks run before the active folder is touched: label order, manifest hashes and a
        // real inference call.
        var contract=BertModelContractInspector.InspectActiveModelFolder(source);ValidateCatalogOrder(contract,Load(root).CatalogLabels);VerifyFiles(source);ValidateInference(root,source);
        // The source is copied, not moved, so the chosen version stays listed. The old active
        // folder gets a previous_ plus UTC millisecond timestamp name.
        var staged=Path.Combine(models,".activate-"+Guid.NewGuid().ToString("N"));CopyFolder(source,staged);var backup=Path.Combine(models,"previous_"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff"));
        // If the current active folder lacks its own training state, the models-level copy is
        // written into it, so the backup keeps the state that belonged to it.
        var state=ReadOptional(Path.Combine(models,State));if(Directory.Exists(target)&&state is not null&&!File.Exists(Path.Combine(target,".training-state.json")))
            File.WriteAllText(Path.Combine(target,".training-state.json"),state);
        // The journal is written before any move; while .activation.json exists, Recover treats
        // the activation as unfinished.
        var journal=new ActivationJournal(staged,backup,Directory.Exists(target),state,ReadOptional(Path.Combine(models,"previous.json")));WriteJson(Path.Combine(models,".activation.json"),journal);
        // Order: old active to backup, staged copy to active, then models-level state synced from
        // the new active folder. Any failure replays the journal and rethrows.
        try{if(journal.HadActive)Directory.Move(target,backup);Directory.Move(staged,target);var targetState=ReadOptional(Path.Combine(target,".training-state.json"));
            if(targetState is not null)AtomicText(Path.Combine(models,State),targetState);else if(File.Exists(Path.Combine(models,State)))File.Delete(Path.Combine(models,State));
            // previous.json is written only when an old active existed. Deleting the journal last
            // is the commit point, so the catch can still find it.
            if(journal.HadActive)WriteJson(Path.Combine(models,"previous.json"),new{name=Path.GetFileName(backup)});File.Delete(Path.Combine(models,".activation.json"));}catch{RecoverLocked(root);throw;}
    }

    public static void Rollback(string root)
    {using var _=ClassBuilderModelRootLease.Acquire(root,"rollback");var models=ClassBuilderModelLayout.ResolveModelsFolder(root);var journal=File.ReadAllText(Path.Combine(models,"previous.json"));using var doc=JsonDocument.Parse(journal);ActivateLocked(root,doc.RootElement.GetProperty("name").GetString()!);}

    public static void Recover(string root)
    {EnsureActivationMarker(root);if(!File.Exists(Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root),".activation.json")))return;using var lease=ExclusiveActivation(root);RecoverLocked(root);}
    private static void RecoverLocked(string root)
    {var models=ClassBuilderModelLayout.ResolveModelsFolder(root);var marker=Path.Combine(models,".activation.json");if(!File.Exists(marker))return;
        // Staged and backup paths must lie strictly inside the models folder before anything is
        // moved.
        var j=JsonSerializer.Deserialize<ActivationJournal>(File.ReadAllText(marker),Json)!;foreach(var p in new[]{j.Staged,j.Backup})if(!ClassBuilderModelLayout.IsPathWithin(p,models,includeRoot:false))throw new InvalidDataException("Invalid activation journal path.");
        // If the backup exists, the active folder is set aside as .interrupted- and the backup
        // restored. With no earlier active, any active folder came from this activation and is set
        // aside too.
        var target=Path.Combine(models,"active");if(Directory.Exists(j.Backup))
        {if(Directory.Exists(target))Directory.Move(target,Path.Combine(models,".interrupted-"+Guid.NewGuid().ToString("N")));Directory.Move(j.Backup,target);}
        else if(!j.HadActive&&Directory.Exists(target))Directory.Move(target,Path.Combine(models,".interrupted-"+Guid.NewGuid().ToString("N")));
        // State and previous.json are restored to their journal texts, where null deletes the
        // file; removing the journal ends recovery.
        RestoreText(Path.Combine(models,State),j.OldState);RestoreText(Path.Combine(models,"previous.json"),j.Previous);File.Delete(marker);
    }

    public static IReadOnlyList<EvaluationRow> Evaluate(string root,string version,string labelledFolder,CancellationToken ct)
    {using var model=new BertModelSnapshot(root,version);var rows=new List<EvaluationRow>();foreach(var dir in Directory.EnumerateDirectories(labelledFolder).Order()){foreach(var file in Directory.EnumerateFiles(dir,"*.txt").Order()){ct.ThrowIfCancellationRequested();var result=model.Predict(File.ReadAllText(file)).FirstOrDefault();rows.Add(new(Path.GetRelativePath(labelledFolder,file),Path.GetFileName(dir),result?.DocumentType??"",(result?.Confidence??0)*100,result?.IsConfident??false));}}
    // Correct means the folder name equals the suggested label exactly. Accepted counts confident
    // predictions, and acceptedCorrect counts confident ones that are also right.
    if(rows.Count==0)throw new InvalidDataException("No labelled UTF-8 text documents found.");WriteJson(Path.Combine(root,"reports","evaluation-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+".json"),new{version,rows=rows.Count,correct=rows.Count(r=>r.Expected==r.Suggested),accepted=rows.Count(r=>r.Accepted),acceptedCorrect=rows.Count(r=>r.Accepted&&r.Expected==r.Suggested),details=rows});return rows;}

    /// <summary>
    /// A folder without .files.json is not checked. Files missing from the manifest are not
    /// examined either, and only listed files are hashed.
    /// </summary>
    private static void VerifyFiles(string root){var manifest=Path.Combine(root,".files.json");if(!File.Exists(manifest))return;var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(manifest),Json)!;
        // Each listed path is resolved and must stay strictly inside the folder; its uppercase hex
        // hash must equal the recorded one.
        foreach(var(relative,hash)in expected){var path=Path.GetFullPath(Path.Combine(root,relative));if(!ClassBuilderModelLayout.IsPathWithin(path,root,false)||HashFile(path)!=hash)throw new InvalidDataException("Model file changed: "+relative);}}

    /// <summary>
    /// Loads the folder's ONNX model and classifies a short fixed text. An initialization failure
    /// throws with the last reported message.
    /// </summary>
    private static void ValidateInference(string root,string folder)
    {string? error=null;var progress=new InlineProgress(m=>error=m.Text);
        using var model=new TextClassifierBertOnnx(BertModelSettings.Load(root,folder));
        if(!model.Initialize(progress))throw new InvalidDataException(error??"ONNX model could not be loaded.");
        model.ClassifyText("model validation",progress);
    }
    private static void ValidateCatalogOrder(BertModelContract contract,IReadOnlyList<string> labels)
    {BertModelContractInspector.ValidateLabels(contract,labels);var physical=contract.Labels.Where(l=>l!="__unknown__").ToArray();if(!physical.SequenceEqual(labels,StringComparer.Ordinal))throw new InvalidDataException("The model label order differs from this training catalog. Create a root with the model's exact label order.");}
    private static void EnsureActivationMarker(string root)
    {var models=ClassBuilderModelLayout.ResolveModelsFolder(root);Directory.CreateDirectory(models);var marker=Path.Combine(models,".activation.lock");
        if(!File.Exists(marker))using(new FileStream(marker,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.Read))_=0;}
    private static FileStream ExclusiveActivation(string root)
        =>new(Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root),".activation.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None);

    /// <summary>
    /// Labels become folder names, so blank, dot names, surrounding whitespace and invalid file
    /// name characters are rejected.
    /// </summary>
    internal static void ValidateLabel(string label){if(string.IsNullOrWhiteSpace(label)||label==("."!)||label==("..")||label!=label.Trim()||label.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new InvalidDataException("Invalid document label: "+label);}
    internal static void ValidateCatalog(string root,IReadOnlyList<string> labels)
    {foreach(var l in labels)ValidateLabel(l);if(labels.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=labels.Count || labels.Count==1)throw new InvalidDataException("Use an empty catalog for a clean model root, or at least two unique document labels.");
        if(labels.Count==0){var models=ClassBuilderModelLayout.ResolveModelsFolder(root);var data=Path.Combine(root,"data");
            // Any models entry other than base and the lock file counts as a version, and any file
            // under data counts as data.
            var hasVersion=Directory.Exists(models)&&Directory.EnumerateFileSystemEntries(models).Any(path=>!Path.GetFileName(path).Equals("base",StringComparison.OrdinalIgnoreCase)&&!Path.GetFileName(path).Equals(".activation.lock",StringComparison.OrdinalIgnoreCase));
            var hasData=Directory.Exists(data)&&Directory.EnumerateFiles(data,"*",SearchOption.AllDirectories).Any();
            if(hasVersion|hasData)throw new InvalidDataException("An empty label catalog is only allowed in a clean model root without training data or model versions.");
        }
    }

    /// <summary>
    /// Recursive copy that rejects links at every level; CopyTo does not overwrite, so an existing
    /// file in the target throws.
    /// </summary>
    private static void CopyFolder(string source,string target){Directory.CreateDirectory(target);foreach(var file in new DirectoryInfo(source).EnumerateFiles()){if(file.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Model links are not supported.");file.CopyTo(Path.Combine(target,file.Name));}foreach(var dir in new DirectoryInfo(source).EnumerateDirectories()){if(dir.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Model links are not supported.");CopyFolder(dir.FullName,Path.Combine(target,dir.Name));}}
    /// <summary>
    /// Returns uppercase hex, unlike the lowercase hashes used for imported text file names.
    /// </summary>
    private static string HashFile(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
    private static string? ReadOptional(string? path)=>path is not null&&File.Exists(path)?File.ReadAllText(path):null;
    private static void AtomicText(string file,string text){var tmp=file+".tmp";File.WriteAllText(tmp,text);PublishFile(tmp,file);}
    private static void RestoreText(string file,string? text){if(text is not null)AtomicText(file,text);else if(File.Exists(file))File.Delete(file);}
    /// <summary>
    /// Calls the callback synchronously on the reporting thread, so the captured error text is
    /// already set when the reporting call returns.
    /// </summary>
    private sealed class InlineProgress(Action<ProgressMessage> action):IProgress<ProgressMessage>{public void Report(ProgressMessage value)=>action(value);}
    public static ClassifierImportResult ImportBatch(string root,IReadOnlyList<ClassifierTrainingImport> documents,CancellationToken ct=default)
        => ImportBatch(root,documents,null,ct);

    public static ClassifierImportResult ImportBatch(string root,IReadOnlyList<ClassifierTrainingImport> documents,IReadOnlyList<string>? initialCatalogLabels,CancellationToken ct=default)
    {
        using var _=ClassBuilderModelRootLease.Acquire(root,"import");
        var settings=Load(root);
        // Initializing happens only when the stored catalog is empty and labels are supplied;
        // otherwise supplied labels must match the stored ones exactly.
        var initializing=settings.CatalogLabels.Count==0&&initialCatalogLabels is not null;
        if(initialCatalogLabels is not null)
        {
            ValidateCatalog(root,initialCatalogLabels);
            if(initialCatalogLabels.Count<2) throw new InvalidDataException("The first golden set export requires at least two distinct document labels.");
            if(!initializing&&!settings.CatalogLabels.SequenceEqual(initialCatalogLabels,StringComparer.Ordinal))
                throw new InvalidDataException("The model label catalog changed while preparing the export. Export again using its current labels.");
            if(initializing) settings.CatalogLabels=initialCatalogLabels.ToList();
        }
        if(settings.CatalogLabels.Count==0)throw new InvalidDataException("Initialize the empty model label catalog by exporting selected documents with a golden set.");
        // ToArray runs every check, with cancellation tested per document, before any write; each
        // document is paired with the lowercase SHA-256 of its UTF-8 text.
        var parsed=documents.Select(document=>{ct.ThrowIfCancellationRequested();ValidateLabel(document.Label);if(!settings.CatalogLabels.Contains(document.Label,StringComparer.Ordinal)||string.IsNullOrWhiteSpace(document.Text)||string.IsNullOrWhiteSpace(document.TextProfile))throw new InvalidDataException("Training import needs a known model label, non-empty text and text profile.");return(document,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Text))).ToLowerInvariant());}).ToArray();
        // Within the batch, identical text must carry one label and at most one non-blank group
        // id.
        foreach(var conflict in parsed.GroupBy(p=>p.Item2)){if(conflict.Select(p=>p.document.Label).Distinct(StringComparer.Ordinal).Count()>1)throw new InvalidDataException("Identical training text has conflicting labels.");if(conflict.Select(p=>p.document.GroupId).Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Count()>1)throw new InvalidDataException("Identical training text has conflicting dossier/group identifiers.");}
        var incomingRoot=Path.Combine(root,"data","incoming");
        var existingFiles=Directory.Exists(incomingRoot)?Directory.GetFiles(incomingRoot,"*.txt",SearchOption.AllDirectories):[];
        // Every existing .txt under incoming is re-hashed from its content, and each hash is
        // mapped to the parent folder names, which are labels.
        var existingHashes=existingFiles.Select(file=>(file,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(File.ReadAllText(file)))).ToLowerInvariant())).GroupBy(p=>p.Item2).ToDictionary(g=>g.Key,g=>g.Select(p=>Path.GetFileName(Path.GetDirectoryName(p.file)!)).Distinct().ToArray());
        foreach(var item in parsed){if(existingHashes.TryGetValue(item.Item2,out var labels)&&labels.Any(label=>label!=item.document.Label))throw new InvalidDataException("A selected document is already present with another training label: "+item.document.Source);}
        // One document per hash, preferring one with a group id. With three documents where two
        // share text and one text already exists, byHash has two and toAdd one.
        var byHash=parsed.GroupBy(p=>p.Item2).Select(group=>group.OrderByDescending(p=>!string.IsNullOrWhiteSpace(p.document.GroupId)).First()).ToArray();var toAdd=byHash.Where(p=>!existingHashes.ContainsKey(p.Item2)).ToArray();
        // Metadata is gathered from all earlier batches under incoming.
        var oldMetadata=Directory.Exists(incomingRoot)?Directory.GetFiles(incomingRoot,"designer-import.json",SearchOption.AllDirectories).SelectMany(file=>JsonSerializer.Deserialize<ClassifierImportMetadata[]>(File.ReadAllText(file),Json)??[]).ToArray():[];
        foreach(var item in parsed) if(!string.IsNullOrWhiteSpace(item.document.GroupId)&&oldMetadata.Any(m=>m.Hash==item.Item2&&!string.IsNullOrWhiteSpace(m.GroupId)&&m.GroupId!=item.document.GroupId))throw new InvalidDataException("Conflicting dossier/group for a previously imported document: "+item.document.Source);
        // Metadata changes when any document's hash, group and profile triple is not already
        // recorded, so a batch can be written without new text.
        var changedMetadata=parsed.Any(item=>!oldMetadata.Any(m=>m.Hash==item.Item2&&m.GroupId==item.document.GroupId&&m.TextProfile==item.document.TextProfile));
        if(toAdd.Length==0&&!changedMetadata)return new ClassifierImportResult(0,parsed.Length);
        var batch="designer-"+Guid.NewGuid().ToString("N");
        // Staging sits under .imports, outside data/incoming, so the scans above never see
        // unfinished batches.
        var staging=Path.Combine(root,".imports",batch);
        var settingsPath=Path.Combine(root,"settings.json");
        JsonNode? oldSettings=null;
        var settingsChanged=false;
        try
        {
            Directory.CreateDirectory(staging);
            // Plain writes suffice because the staging folder stays invisible until it is moved.
            foreach(var item in toAdd){ct.ThrowIfCancellationRequested();var dir=Path.Combine(staging,item.document.Label);Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,item.Item2+".txt"),item.document.Text,new UTF8Encoding(false));}
            // Metadata covers every distinct hash, including text already on disk, so updated
            // groups and profiles are recorded.
            WriteJson(Path.Combine(staging,"designer-import.json"),byHash.Select(p=>new ClassifierImportMetadata(p.Item2,p.document.Label,p.document.Source,p.document.GroupId,p.document.TextProfile)).ToArray());
            ct.ThrowIfCancellationRequested();
            // The batch lands at training_data/batch/label/hash.txt, keeping the label as each
            // file's parent folder name.
            var final=Path.Combine(incomingRoot,"training_data",batch);Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // Settings are edited as a JSON node so only the catalog key changes, matched
            // case-insensitively; the original node is kept for restoring.
            if(initializing){oldSettings=JsonNode.Parse(File.ReadAllText(settingsPath))!;var updated=oldSettings.DeepClone().AsObject();var key=updated.Select(p=>p.Key).FirstOrDefault(k=>k.Equals("catalogLabels",StringComparison.OrdinalIgnoreCase))??"catalogLabels";updated[key]=JsonSerializer.SerializeToNode(settings.CatalogLabels,Json);WriteJson(settingsPath,updated);settingsChanged=true;}
            // Settings are written before the move, so a failed move reaches the catch with
            // settingsChanged set and the old catalog is restored.
            Directory.Move(staging,final);return new ClassifierImportResult(toAdd.Length,parsed.Length-toAdd.Length);
        }
        catch
        {
            // Restores the settings file exactly as it was read before the catalog was set.
            if(settingsChanged) WriteJson(settingsPath,oldSettings!);
            throw;
        }
        finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
    }
}
