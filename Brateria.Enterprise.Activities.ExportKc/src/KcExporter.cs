/*
 * Exports a batch of workflow documents by driving a hidden helper executable over two anonymous
 * pipes, one for each direction. Login starts the helper, passes both client pipe handles on its
 * command line, and sends a login line. After that, every request is one text line, and its reply
 * is read line by line until a JSON payload, an "OK" or an "ERR:" line arrives. Execute runs the
 * whole sequence in order: optional timeout timer, login, building the batch, exporting it,
 * setting fields, then Dispose. The lazily filled class and form-type lists share the same open
 * pipe session.
 */
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Activities.ExportKc.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;

namespace Brateria.Enterprise.Activities.ExportKc
{
    /// <summary>
    /// Marked Windows-only; it launches the helper by path and passes inheritable pipe handles to
    /// it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class KcExporter : IActivity, IDisposable
    {
        /// <summary>
        /// Server end that this process writes to; the helper reads its client handle.
        /// </summary>
        private AnonymousPipeServerStream _outGoingServerPipe;
        /// <summary>
        /// Server end that this process reads from; the helper writes replies to its client handle.
        /// </summary>
        private AnonymousPipeServerStream _inComingServerPipe;
        private Process _pipeClient;
        private CallBack _callback;
        private DisconnectEvent _disconnectEvent;


        /// <summary>
        /// Holds the message of the exception raised when the helper process failed to start.
        /// </summary>
        public string Ermsg;
        /// <summary>
        /// Receives the error text from the one-argument SendText overload.
        /// </summary>
        private string _msgError;
        /// <summary>
        /// Set once the helper has started; every request loop also needs the incoming pipe to be
        /// connected before it reads.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Writer over the outgoing pipe, created during login; it is null until then.
        /// </summary>
        private StreamWriter _ssw;
        /// <summary>
        /// Reader over the incoming pipe, created during login after the login line is sent.
        /// </summary>
        private StreamReader _isr;
        private readonly IProgress<ProgressMessage> _progress;
        public int ProcessId;
        private readonly CancellationToken _ct;

        /// <summary>
        /// Optional watchdog created by Execute; when it fires it closes the pipes, so a blocked
        /// ReadLine fails instead of waiting forever.
        /// </summary>
        System.Timers.Timer _timer;

        public delegate void CallBack(string msg);

        public delegate void DisconnectEvent();

        public KcExporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            ProcessId = processId;
            _ct = ct;
        }


        /// <summary>
        /// Each cache stays null until its property is first read, and it is then loaded once per
        /// instance over the live pipe session.
        /// </summary>
        private List<CeContentType> _cachedBatchClasses;
        private List<CeContentType> _cachedDocumentClasses;
        private List<CeContentType> _cachedFormTypes;
        private List<CeContentType> _cachedFolderClasses;

        /// <summary>
        /// Sends one LoadBatchClasses request on first access and keeps the result.
        /// </summary>
        public List<CeContentType> BatchClassesCached
        {
            get
            {
                if (_cachedBatchClasses != null)
                    return _cachedBatchClasses;

                _cachedBatchClasses = LoadBatchClasses();

                return _cachedBatchClasses;
            }
        }


        /// <summary>
        /// Issues one LoadDocumentClasses request per cached batch class and merges the results; if
        /// no batch classes are loaded, an empty list is cached.
        /// </summary>
        public List<CeContentType> DocumentClassesCached
        {
            get
            {
                if (_cachedDocumentClasses != null)
                    return _cachedDocumentClasses;

                _cachedDocumentClasses = new List<CeContentType>();

                if (BatchClassesCached != null)
                {
                    foreach (var batchClass in BatchClassesCached)
                    {
                        _cachedDocumentClasses.AddRange(LoadDocumentClasses(batchClass));
                    }
                }

                return _cachedDocumentClasses;
            }
        }


        /// <summary>
        /// Issues one LoadFolderClasses request per batch class; unlike the document-class cache,
        /// it does not test the batch list for null.
        /// </summary>
        public List<CeContentType> FolderClassesCached
        {
            get
            {
                if (_cachedFolderClasses != null)
                    return _cachedFolderClasses;

                _cachedFolderClasses = new List<CeContentType>();

                foreach (var batchClass in BatchClassesCached)
                {
                    _cachedFolderClasses.AddRange(LoadFolderClasses(batchClass));
                }

                return _cachedFolderClasses;
            }
        }

        public List<CeContentType> FormTypesCached
        {
            get
            {
                if (_cachedFormTypes != null)
                    return _cachedFormTypes;

                _cachedFormTypes = new List<CeContentType>();

                // Keeps only the first document class for each name; for example, two "Invoice"
                // classes under different batch classes give a single LoadFormTypes request, made
                // under the first one's batch class.
                var groupedDocClasses = DocumentClassesCached.GroupBy(p => p.Name).Select(p => { return p.First(); });

                foreach (var docClass in groupedDocClasses)
                {
                    // Parent was set to the owning batch class by LoadDocumentClasses, so the cast
                    // recovers that batch class.
                    _cachedFormTypes.AddRange(LoadFormTypes(docClass.Parent as CeContentType, docClass));
                }

                return _cachedFormTypes;
            }
        }


        /// <summary>
        /// Runs a single export end to end and returns true on success; any failure closes the
        /// pipes and rethrows. The finally block always calls Dispose, so the pipe session ends
        /// when this method returns.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // A profile that is not ExportSettings yields null here, and the first member access
            // below then throws.
            var settings = baseSettings as ExportSettings;

            try
            {
                if (settings.ResponseTimeout>0)
                {
                    // The timeout is in seconds, so a ResponseTimeout of 30 gives a 30000 ms
                    // timer; zero or a negative value means no timer.
                    _timer = new System.Timers.Timer(settings.ResponseTimeout * 1000);
                    // Fires only once, which is enough because the elapsed handler tears down the
                    // pipes.
                    _timer.AutoReset = false;
                    _timer.Elapsed += Timer_Elapsed;
                    _timer.Start();
                }
                var username = (settings.AuthenticationSettings as AuthenticationSettings).UserName;
                var password = (settings.AuthenticationSettings as AuthenticationSettings).PassWord;


                // Starts the helper and blocks until it returns authentication data or an "ERR:"
                // line.
                LoginToRuntimeSession(username, password);
                // The generator also adds the batch it builds to docProcess.BatchStructures.
                var batch = new StructGenerator(_progress, ProcessId, _ct).GenerateBatchStruct(docProcess, settings, pop);

                batch.StatsExportDocsList = new List<StatsExportDoc>();
                foreach (var doc in batch.StatsExportDocs)
                {
                    var clonedDoc = ObjectCopier.Clone(doc); //Needed here to remove ValidationPages, Classifier, or other data that gets sent across the pipe to and from the EXE but is not used.

                    // Extraction results and document types are removed from the copy only; the
                    // source documents keep them.
                    clonedDoc.WorkflowDocument.ExtractionResults = null;
                    clonedDoc.WorkflowDocument.DocumentTypes = null;

                    foreach (var med in clonedDoc.WorkflowDocument.Media)
                    {
                        med.ValidationPages = null;
                        med.ClassifierResults = null;
                        med.OcrResults = null;
                        med.RemovedPages.Clear();
                    }

                    batch.StatsExportDocsList.Add(clonedDoc);
                }

                // Cleared so the serializer leaves it out, since default values are ignored; only
                // the trimmed copies in StatsExportDocsList are sent.
                batch.StatsExportDocs = null;
                // Returns a new object deserialized from the helper's reply, and the steps below
                // work on it rather than on the generated batch.
                batch = ExportBatch(batch, settings);
                // Restores the document list from the returned batch's trimmed copies.
                batch.StatsExportDocs = batch.StatsExportDocsList;

                SetFields(batch, settings);

                // Adds the exported batch returned by the helper, not the instance that the
                // generator added earlier.
                docProcess.BatchStructures.Add(batch);
                batch.StatsExportDocsList = null;
                return true;
            }
            catch (Exception ex)
            {
                // Cleared before ClosePipes so the request loops in Dispose can no longer read.
                _running = false;
                ClosePipes();
                throw;
            }
            finally
            {
                try
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer.Elapsed -= Timer_Elapsed;
                        _timer.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    //Fail silently on cleanup
                }
                // Because this also closes the pipes, each instance supports one Execute; a later
                // request would need a new login.
                Dispose();
            }
        }


        /// <summary>
        /// Builds both pipes as inheritable and returns the helper's argument string
        /// "outHandle:::inHandle". The first handle is the one the helper reads requests from, and
        /// the second is the one it writes replies to.
        /// </summary>
        private string StartPipeServer()
        {
            _outGoingServerPipe =
                new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            _inComingServerPipe =
                new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);

            var clientPipeId = _outGoingServerPipe.GetClientHandleAsString() +
                               ":::" +
                               _inComingServerPipe.GetClientHandleAsString();
            return clientPipeId;
        }


        public bool SendText(string msg)
        {
            return SendText(msg, ref _msgError);
        }


        /// <summary>
        /// Writes one line (AutoFlush is on) and then blocks until the helper has read it. Any
        /// exception, including the null writer before login, becomes false plus errMsg rather than
        /// being thrown.
        /// </summary>
        public bool SendText(string msg, ref string errMsg)
        {
            try
            {
                _ssw.WriteLine(msg);
                _outGoingServerPipe?.WaitForPipeDrain();
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Only the first call starts the helper and waits for the deserialized
        /// AuthenticationSettings reply. Later calls, made while the helper is running, just store
        /// the credentials and return null.
        /// </summary>
        public AuthenticationSettings LoginToRuntimeSession(string username, string password)
        {
            if (!_running)
            {
                try
                {
                    _callback = delegate (string msg)
                    {
                        HandleResponse<object>(msg);
                        return;
                    };
                    _disconnectEvent = delegate ()
                    {
                        throw new Exception("Brateria.Enterprise.Activities.ExportKc Wrapper was disconnected!");
                    };

                    _pipeClient = new Process();
                    // The helper is resolved relative to the folder of this assembly, not the
                    // working directory.
                    _pipeClient.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "KCExport\\CEConnectorKC.exe");

                    _pipeClient.StartInfo.Arguments = StartPipeServer();
                    _pipeClient.StartInfo.CreateNoWindow = true;
                    _pipeClient.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _pipeClient.StartInfo.UseShellExecute = false;
                    // If the process fails to start, the exception is recorded in Ermsg and
                    // rethrown, and the pipe setup below is skipped.
                    _pipeClient.Start();
                    _running = true;
                }
                catch (Exception ex)
                {
                    Ermsg = ex.Message;
                    _running = false;
                    throw;
                }

                // Releases this process's copies of the client handles after the helper has
                // inherited them, so the pipes report disconnection once the helper closes its
                // ends.
                _outGoingServerPipe.DisposeLocalCopyOfClientHandle();
                _inComingServerPipe.DisposeLocalCopyOfClientHandle();
                _ssw = new StreamWriter(_outGoingServerPipe) { AutoFlush = true };
                // The SYNC line is written and drained before the login request, so the helper
                // reads it first.
                _ssw.WriteLine("SYNC");
                _outGoingServerPipe?.WaitForPipeDrain();
                // Fields are joined with "::", so a user name or password that contains "::" would
                // split into extra fields.
                SendText("LoginToRuntimeSession::" + username + "::" + password);
                _isr = new StreamReader(_inComingServerPipe);
                object retVal = null;
                // Null results (blank, "OK" or "MSG:" lines) keep the loop reading; a non-null
                // result is returned, and "ERR:" throws out of the loop.
                while (null == retVal)
                {
                    if (_running && _inComingServerPipe.IsConnected)
                    {
                        var response = _isr.ReadLine();
                        retVal = HandleResponse<AuthenticationSettings>(response);
                        if (retVal != null)
                        {
                            return retVal as AuthenticationSettings;
                        }
                    }
                    else
                    {
                        // Reached when the pipe is disconnected, including after the timeout timer
                        // has closed it.
                        throw new Exception("Invalid wrapper");
                    }
                }
            }
            else
            {
                _userName = username;
                _passWord = password;
            }

            return null;
        }

        /// <summary>
        /// Classifies one reply line. Empty lines, "OK" and "MSG:" lines give null, so callers keep
        /// reading. An "ERR:" line is reported and thrown. Anything else is parsed as JSON into T.
        /// </summary>
        private object HandleResponse<T>(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            Console.WriteLine(s);
            if (s.Equals("OK"))
            {
                return null;
            }
            else if (s.StartsWith("MSG:"))
            {
                // The 4-character prefix is removed, so "MSG:Loading" reports "Loading" as normal
                // progress.
                _progress.Report(new ProgressMessage(s.Substring(4), ProcessId, ProgressTypes.Normal));
                return null;
            }
            else if (s.StartsWith("ERR:"))
            {
                // ";;;" encodes line breaks, so "ERR:a;;;b" is reported and thrown as two lines.
                _progress.Report(new ProgressMessage(s.Substring(4).Replace(";;;", Environment.NewLine), ProcessId,
                    ProgressTypes.Normal));
                throw new Exception(s.Substring(4).Replace(";;;", Environment.NewLine));
            }
            return StringToObject<T>(s);
        }


        /// <summary>
        /// Uses the same serializer settings as StringToObject; object references are preserved as
        /// $id/$ref, so shared objects and loops survive the round trip.
        /// </summary>
        public string ObjectToString(object obj)
        {
            var Settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new WritablePropertiesOnlyResolver(),
                TypeNameHandling = TypeNameHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            return JsonConvert.SerializeObject(obj, Settings);
        }


        /// <summary>
        /// Parses the text as JSON into T. If parsing fails, the raw text is reported as an error
        /// and then thrown as the exception message. A JSON null parses to null, which the request
        /// loops treat as "keep reading".
        /// </summary>
        public object StringToObject<T>(string base64String)
        {
            try
            {
                var Settings = new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new WritablePropertiesOnlyResolver(),
                    TypeNameHandling = TypeNameHandling.None,
                    ObjectCreationHandling = ObjectCreationHandling.Replace,
                };

                return JsonConvert.DeserializeObject<T>(base64String, Settings);
            }
            catch (Exception ex)
            {
                _progress.Report(new ProgressMessage(base64String.Replace(";;;", Environment.NewLine), ProcessId,
                    ProgressTypes.Error));
            }
            throw new Exception(base64String);
        }


        /// <summary>
        /// Asks the helper to close the current batch and returns on an exact "OK" line.
        /// </summary>
        public void CloseBatchNormal()
        {
            SendText("CloseBatchNormal");
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    // This check runs before HandleResponse, so only an exact "OK" line completes
                    // the command.
                    if (response.Equals("OK"))
                    {
                        return;
                    }

                    // A line that parses to a non-null object also ends the loop, and the method
                    // then returns without an "OK".
                    retVal = HandleResponse<string>(response);
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
        }

        public int GetPriority(string batchClass)
        {
            // Returns 5 whatever batch class is passed.
            return 5;
        }


        /// <summary>
        /// Same request/response loop as login: send one line, then read until HandleResponse gives
        /// a non-null list.
        /// </summary>
        public List<CeContentType> LoadBatchClasses()
        {
            SendText("LoadBatchClasses");
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    retVal = HandleResponse<List<CeContentType>>(response);
                    if (retVal != null)
                    {
                        return retVal as List<CeContentType>;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        public List<CeContentType> LoadDocumentClasses(CeContentType batchClass)
        {
            // The request names the batch class after a "::" separator.
            SendText("LoadDocumentClasses::" + batchClass.Name);
            List<CeContentType> retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    retVal = HandleResponse<List<CeContentType>>(response) as List<CeContentType>;
                    if (retVal != null)
                    {
                        foreach (var cet in retVal)
                        {
                            // Links each returned class to its batch class; FormTypesCached relies
                            // on this link.
                            cet.Parent = batchClass;
                        }
                        return retVal;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        public List<CeContentType> LoadFormTypes(CeContentType batchClass, CeContentType docClass)
        {
            // Request format: "LoadFormTypes::batchClass::docClass".
            SendText("LoadFormTypes::" + batchClass.Name + "::" + docClass.Name);
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    retVal = HandleResponse<List<CeContentType>>(response);
                    if (retVal != null)
                    {
                        foreach (var cet in retVal as List<CeContentType>)
                        {
                            // Returned form types are parented to the document class, not to the
                            // batch class.
                            cet.Parent = docClass;
                        }
                        return retVal as List<CeContentType>;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }


        public List<CeContentType> LoadFolderClasses(CeContentType batchClass)
        {
            SendText("LoadFolderClasses::" + batchClass.Name);
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    retVal = HandleResponse<List<CeContentType>>(response);
                    if (retVal != null)
                    {
                        foreach (var cet in retVal as List<CeContentType>)
                        {
                            // Folder classes are parented to the batch class, as document classes
                            // are.
                            cet.Parent = batchClass;
                        }
                        return retVal as List<CeContentType>;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        private KcBatchStruct ExportBatch(KcBatchStruct batchStruct, ExportSettings settings)
        {
            // Sends settings and batch as JSON in one line, with "::" between the fields.
            SendText("ExportBatch::" + "1" + "::" + ObjectToString(settings) + "::" + ObjectToString(batchStruct));
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    retVal = HandleResponse<KcBatchStruct>(response);
                    if (retVal != null)
                    {
                        // The returned batch is a fresh deserialized instance, so the caller must
                        // use this value.
                        return retVal as KcBatchStruct;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        public void DeleteCurrentBatchItemsAndClose(KcBatchStruct bStruct)
        {
            // Completes only on an exact "OK" line; progress lines are consumed in between.
            SendText("DeleteCurrentBatchItemsAndClose::" + ObjectToString(bStruct));
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    if (response.Equals("OK"))
                    {
                        return;
                    }

                    retVal = HandleResponse<object>(response);
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        public void SetFields(KcBatchStruct batchStruct, ExportSettings settings)
        {
            // Note the argument order: the batch comes before the settings, the reverse of
            // ExportBatch.
            SendText("SetFields::" + ObjectToString(batchStruct) + "::" + ObjectToString(settings));
            object retVal = null;
            while (null == retVal)
            {
                if (_running && _inComingServerPipe.IsConnected)
                {
                    var response = _isr.ReadLine();
                    if (response.Equals("OK"))
                    {
                        return;
                    }

                    retVal = HandleResponse<object>(response);
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        /// <summary>
        /// If both pipes are still connected, closes the batch and sends DisposeConnection, then
        /// waits for "OK". The finally block closes the pipes on every path, including the early
        /// return.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_inComingServerPipe?.IsConnected == true)
                {
                    if (_outGoingServerPipe?.IsConnected == true)
                    {
                        CloseBatchNormal();
                        SendText("DisposeConnection");
                        object retVal = null;
                        while (retVal == null)
                        {
                            if (_running && _inComingServerPipe.IsConnected)
                            {
                                var response = _isr.ReadLine();
                                if (response.Equals("OK"))
                                {
                                    // The return still runs the finally block, so the pipes are
                                    // closed after the helper acknowledges.
                                    return;
                                }

                                retVal = HandleResponse<object>(response);
                            }
                            else
                            {
                                throw new Exception("Invalid wrapper");
                            }
                        }
                    }
                }
            }
            finally
            {
                ClosePipes();
            }
        }

        /// <summary>
        /// Each close is guarded on its own so that one failure, or a field that was never set,
        /// does not stop the rest; Process.Close releases the handle without ending the helper.
        /// </summary>
        private void ClosePipes()
        {
            try
            {
                _pipeClient.Close();
            }
            catch (Exception ex)
            {
                //Fail silently on cleanup
            }
            try
            {
                _outGoingServerPipe.Close();
            }
            catch (Exception ex)
            {
                //Fail silently on cleanup
            }
            try
            {
                _inComingServerPipe.Close();
            }
            catch (Exception ex)
            {
                //Fail silently on cleanup
            }
            try
            {
                _ssw.Close();
            }
            catch (Exception ex)
            {
                //Fail silently on cleanup
            }
            try
            {
                _isr.Dispose();
            }
            catch (Exception ex)
            {
                //Fail silently on cleanup
            }
        }

        /// <summary>
        /// Runs on a timer thread. Closing the pipes makes the blocked read fail and unwinds
        /// Execute, unless cancellation has already been requested.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!_ct.IsCancellationRequested)
                ClosePipes();
        }

        public const string AbsAscentRegistryLocation = @"Software\wow6432node\Kofax Image Products\Ascent Capture\3.0";
        private string _userName;
        private string _passWord;
    }
}
