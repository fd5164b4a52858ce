/*
 * Wraps the calls the updater makes to its update server and to a DownloadCenter SOAP service
 * behind one lazily created singleton. Most request methods build a delegate that posts or gets
 * JSON through the one shared HttpClient, or through a fresh SOAP client, and hand it to a
 * ServerCaller. They report failure as null, an empty collection or a default value. getModelRev
 * fetches a revision per data source, and getORCAInfo then asks for one source's file list,
 * accepting it only if the server's revision still matches the one passed in. The BIOS and UWA
 * methods turn server replies into ItemInfo entries that replace earlier entries of the same kind
 * in a caller's list. CheckNetworkStatus probes the server and refreshes the shared connected
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using System.Net.Http.Headers;
using System.Net.Http;
using System.ServiceModel;
using System.Reflection;
using System.Net;
using System.Net.Security;
using System.IO;
using SU3.Information;
using SU3.Managers;
using EngineLib.Data;
using EngineLib.DownloadCenter;
using CommonInterface;
using SU3.CommonInterface;
using Windows.Networking.Connectivity;
using System.Text;
using SU3.Utils;
using Http = System.Net.Http;

namespace SU3.Data
{
    public class ServerInterface
    {
        /// <summary>
        /// Starts true, so NetworkConnected reports connected until CheckNetworkStatus or a failed
        /// getModelRev has run. CheckNetworkStatus clears it before probing, so readers see false
        /// while a check is in progress.
        /// </summary>
        private bool _networkConnected = true;

        public bool NetworkConnected
        {
            get { return _networkConnected; }
        }

        /// <summary>
        /// True only when an internet profile exists and it is a mobile broadband (WWAN)
        /// connection. Having no connectivity at all also yields false.
        /// </summary>
        public bool EnableMobileNetwork
        {
            get
            {
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();

                if (profile == null)
                    return false;

                if (false == profile.IsWwanConnectionProfile)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Decision order: no internet profile or a non-WWAN profile gives Allow. A WWAN profile
        /// gives OnlyExecute while TemporaryExecute is set, and Deny otherwise. The profile is read
        /// again on each get, so the answer follows the current connection.
        /// </summary>
        public AllowMobileNetwork CheckIsMobileNetwork
        {
            get
            {
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();

                if (profile == null)
                    return AllowMobileNetwork.Allow;

                if (false == profile.IsWwanConnectionProfile)
                    return AllowMobileNetwork.Allow;

                if (TemporaryExecute)
                    return AllowMobileNetwork.OnlyExecute;

                return AllowMobileNetwork.Deny;
            }
        }

        private bool _temporaryExecute = false;

        /// <summary>
        /// Set by callers. Its only use here is to turn the Deny from CheckIsMobileNetwork on a
        /// WWAN link into OnlyExecute.
        /// </summary>
        public bool TemporaryExecute
        {
            get { return _temporaryExecute; }
            set { _temporaryExecute = value; }
        }

        #region Singleton pattern
        private static ServerInterface _instance = null;

        /// <summary>
        /// _sync guards creation of the instance and also the whole body of getModelRev. Any
        /// Instance read therefore waits while getModelRev is talking to the server.
        /// </summary>
        private static object _sync = new object();
        private static object _networkSync = new object();

        /// <summary>
        /// The lock is taken on every read, so at most one ServerInterface is ever built and the
        /// constructor's setup, including the certificate handler registration, runs once.
        /// </summary>
        public static ServerInterface Instance
        {
            get
            {
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new ServerInterface();
                    }
                }

                return _instance;
            }
        }
        #endregion Singleton pattern

        //HTTPS Client
        private HttpClient client = new HttpClient();

        /// <summary>
        /// Used here as the number of probes CheckNetworkStatus makes before reporting the server
        /// unreachable.
        /// </summary>
        public static readonly int MAX_RETRY = 3;
        /// <summary>
        /// In seconds. It is applied both to the shared HttpClient and to the OperationTimeout of
        /// each DownloadCenter SOAP channel.
        /// </summary>
        private readonly int OperationTimeoutSec = 100;

        private ServerInterface()
        {
            // The base address comes from the UpdateServiceAddress app setting, with a built-in
            // default when that key is absent. Every relative api/ path used below resolves
            // against it.
            client.Timeout = new TimeSpan(0, 0, OperationTimeoutSec);
            client.BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateServiceAddress"] ?? "https://update-service.example:10443");

            // Every request through client asks for JSON, which ReadAsAsync later deserializes
            // into the response types.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The handler is registered on the process-wide ServicePointManager, so it applies to
            // connections made by any code in the process, not only this class. It accepts a
            // server certificate exactly when TLS validation reported no policy errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (s, c, chain, ssl) =>
            {
                return ssl == SslPolicyErrors.None;
            };
        }

        /// <summary>
        /// Probes the server by requesting monitor.html relative to the configured address, up to
        /// MAX_RETRY times, and stops at the first 200 OK. Any other status or any exception counts
        /// as a failed try. With MAX_RETRY 3, the post-increment test lets counts 0, 1 and 2 pass,
        /// then 3 &lt; 3 ends the loop. The result is stored in _networkConnected and returned.
        /// </summary>
        public bool CheckNetworkStatus()
        {
            Log.Verbose("Enter ServerInterface::CheckNetworkStatus");

            int nRetryCount = 0;

            _networkConnected = false;
            
            // A lock of its own: the checks take up to three 35-second requests, and the
            // singleton's lock would keep every Instance reader waiting that long.
            lock (_networkSync)
            {
                while (_networkConnected == false && nRetryCount++ < MAX_RETRY)
                {
                    try
                    {
                        // A new HttpWebRequest is made per attempt, outside the shared HttpClient.
                        // Its own 35-second timeout applies instead of OperationTimeoutSec.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateServiceAddress"] ?? "http://update-service.example/"), "monitor.html"));
                        request.Timeout = (int)TimeSpan.FromSeconds(35).TotalMilliseconds;

                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            Log.Warning(string.Format("CheckNetworkStatus returned : {0}", response.StatusCode));
                            _networkConnected = false;
                            // continue re-tests the loop condition. The flag is still false, so
                            // another attempt follows if any remain.
                            continue;
                        }

                        // Reached only on status OK; setting the flag ends the while loop.
                        _networkConnected = true;
                    }
                    catch (Exception e)
                    {
                        Log.Warning(string.Format("CheckNetworkStatus : Can't connect to server. Msg : {0}", e.Message));
                        _networkConnected = false;
                    }
                } // while(networkConnected)

                Log.Debug("Network Status: {0}", _networkConnected);
            }
            Log.Verbose("Leave ServerInterface::CheckNetworkStatus");
            return _networkConnected;
        }

        /// <summary>
        /// Get Model Rev Info from Server
        /// </summary>
        /// <returns>Model Rev</returns>
        public Dictionary<DataSourceType, string> getModelRev()
        {
            // Returns a dictionary with five entries (HDM, ADDSW, PATCH, SELFUPDATE, POLICY) when
            // the server answers with Result SUCC. Returns null when no reply was obtained, which
            // also clears _networkConnected. Returns an empty dictionary when a reply came back
            // with any other Result.
            SystemInformation systemInfo = SystemInformation.Instance;
            Log.Verbose("Enter ServerInterface::getModelRev");

            Dictionary<DataSourceType, string> modelRev = new Dictionary<DataSourceType, string>();

            // The whole request runs under _sync, so getModelRev calls are serialized with each
            // other and with Instance reads.
            lock (_sync)
            {
                ModelRevInfoResp resp = null;

                ServerCaller<ModelRevInfoResp> sc = new ServerCaller<ModelRevInfoResp>();

                Func<ModelRevInfoResp> f = () =>
                {
                    var modelRevInfoParam = new ModelRevInfoReq()
                    {
                        XMLVERSION = "3.0",
                        SN = systemInfo.SerialNumber,
                        REGION = systemInfo.Region,
                        OS = systemInfo.OS,
                        LANG = systemInfo.Language,
                        CLIENTVERSION = systemInfo.ClientVersion,
                        ETC = string.Empty,
                        TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                    };

                    // Blocks on .Result. A non-success HTTP status leaves resp null, which the
                    // code below treats as no connection.
                    HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAModelRevInfo", modelRevInfoParam).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        resp = response.Content.ReadAsAsync<ModelRevInfoResp>().Result;
                    }
                    
                    return resp;
                };

                // The value CallSvrIf returns replaces whatever the lambda stored in resp.
                resp = sc.CallSvrIf(f);

                if (resp != null && resp.Result == "SUCC")
                {
                    modelRev.Add(DataSourceType.HDM, resp.HDM_REV);
                    modelRev.Add(DataSourceType.ADDSW, resp.ADDSW_REV);
                    modelRev.Add(DataSourceType.PATCH, resp.PATCH_REV);
                    modelRev.Add(DataSourceType.SELFUPDATE, resp.SELFUPDATE_REV);
                    modelRev.Add(DataSourceType.POLICY, resp.POLICY_REV);
                    Log.Verbose("Leave ServerInterface::getModelRev");
                }
                else if(resp == null)
                {   // SU can't connect to server
                    Log.Warning("Can't connect to server.");
                    Log.Verbose("Leave ServerInterface::getModelRev");
                    // A missing reply marks the network as down for NetworkConnected readers
                    // without running CheckNetworkStatus.
                    _networkConnected = false;
                    modelRev = null;
                }
            }

            if (modelRev == null)
            {
                Log.Warning("No model rev. infor from server.");
            }

            Log.Verbose("Leave ServerInterface::getModelRev");
            return modelRev;
        }

        /// <summary>
        /// Get Model Info from Server
        /// </summary>
        /// <returns>Cofiguration Info List</returns>
        public List<XMLInfo> getORCAInfo(DataSourceType revInfo, string rev)
        {
            // Fetches the file list for one data source as XMLInfo entries, each a hash code plus
            // a file URL. rev is the revision the caller expects. Null is returned when the call
            // fails, when Result is not SUCC, or when the server now reports a different revision.
            // SELFUPDATE has no revision check, and POLICY compares its single POLICYURL HASHCODE
            // instead. A revInfo the switch does not handle yields an empty list.
            Log.Verbose("Enter ServerInterface::getORCAInfo");
            SystemInformation systemInfo = SystemInformation.Instance;

            List<XMLInfo> xmlInfo = new List<XMLInfo>();
            
            // resp is captured by each lambda below and is also overwritten with CallSvrIf's
            // result after the call.
            ORCAInfoResp resp = null;
            ServerCaller<ORCAInfoResp> sc = new ServerCaller<ORCAInfoResp>();

            switch(revInfo)
            {
                case DataSourceType.HDM:
                    Func<ORCAInfoResp> f = () => 
                    {
                        // Reset at the start of the delegate, so that if the delegate runs more
                        // than once, a failed attempt returns null rather than an earlier reply.
                        resp = null;

                        ModelRevInfoReq modelRevInfoParam = new ModelRevInfoReq()
                        {
                            XMLVERSION = "3.0",
                            SN = systemInfo.SerialNumber,
                            REGION = systemInfo.Region,
                            OS = systemInfo.OS,
                            LANG = systemInfo.Language,
                            CLIENTVERSION = systemInfo.ClientVersion,
                            ETC = string.Empty,
                            TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                        };

                        HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAHDMInfo", modelRevInfoParam).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            resp = response.Content.ReadAsAsync<ORCAInfoResp>().Result;
                        }
                       
                        return resp;
                    };

                    resp = sc.CallSvrIf(f);

                    if (resp == null || resp.Result != "SUCC" || resp.HDM.REV != rev)
                    {
                        Log.Warning("Server inferface ORCAHDMInfo failed.");
                        Log.Verbose("Leave ServerInterface::getORCAInfo");
                        return null;
                    }

                    // Only the first item whose ID starts with SGL, IMG or MAX (case-insensitive)
                    // is kept, and all other items are dropped. MAX is appended, then IMG and SGL
                    // are each inserted at index 0. With all three present the order is SGL, IMG,
                    // MAX; with only IMG and MAX it is IMG, MAX.
                    List<TypeSWItem> items = new List<TypeSWItem>();

                    if (resp.HDM.ITEM.ToList().Exists(i => { return i.ID.ToUpper().StartsWith("MAX"); }))
                    {
                        items.Add(resp.HDM.ITEM.ToList().Find(i => { return i.ID.ToUpper().StartsWith("MAX"); }));
                    }

                    if (resp.HDM.ITEM.ToList().Exists(i => { return i.ID.ToUpper().StartsWith("IMG"); }))
                    {
                        items.Insert(0, resp.HDM.ITEM.ToList().Find(i => { return i.ID.ToUpper().StartsWith("IMG"); }));
                    }

                    if (resp.HDM.ITEM.ToList().Exists(i => { return i.ID.ToUpper().StartsWith("SGL"); }))
                    {
                        items.Insert(0, resp.HDM.ITEM.ToList().Find(i => { return i.ID.ToUpper().StartsWith("SGL"); }));
                    }

                    addItems(items);

                    break;
                case DataSourceType.ADDSW:
                    Func<ORCAInfoResp> f1 = () =>
                    {
                        resp = null;

                        ModelRevInfoReq modelRevInfoParam = new ModelRevInfoReq()
                        {
                            XMLVERSION = "3.0",
                            SN = systemInfo.SerialNumber,
                            REGION = systemInfo.Region,
                            OS = systemInfo.OS,
                            LANG = systemInfo.Language,
                            CLIENTVERSION = systemInfo.ClientVersion,
                            ETC = string.Empty,
                            TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                        };

                        HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAADDSWInfo", modelRevInfoParam).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            resp = response.Content.ReadAsAsync<ORCAInfoResp>().Result;
                        }
                      
                        return resp;
                    };

                    resp = sc.CallSvrIf(f1); 

                    if (resp == null || resp.Result != "SUCC" || resp.ADDSW.REV != rev)
                    {
                        Log.Warning("Server inferface ORCAADDSWInfo failed.");
                        Log.Verbose("Leave ServerInterface::getORCAInfo");
                        return null;
                    }

                    // ADDSW and PATCH keep every item of the reply, subject only to the hash
                    // duplicate check in addItems.
                    addItems(resp.ADDSW.ITEM);
                    break;
                case DataSourceType.PATCH:
                    Func<ORCAInfoResp> f2 = () =>
                    {
                        resp = null;

                        ModelRevInfoReq modelRevInfoParam = new ModelRevInfoReq()
                        {
                            XMLVERSION = "3.0",
                            SN = systemInfo.SerialNumber,
                            REGION = systemInfo.Region,
                            OS = systemInfo.OS,
                            LANG = systemInfo.Language,
                            CLIENTVERSION = systemInfo.ClientVersion,
                            ETC = string.Empty,
                            TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                        };

                        HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAPATCHInfo", modelRevInfoParam).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            resp = response.Content.ReadAsAsync<ORCAInfoResp>().Result;
                        }
                      
                        return resp;
                    };

                    resp = sc.CallSvrIf(f2);

                    if (resp == null || resp.Result != "SUCC" || resp.PATCH.REV != rev)
                    {
                        Log.Warning("Server inferface ORCAPATCHInfo failed.");
                        Log.Verbose("Leave ServerInterface::getORCAInfo");
                        return null;
                    }

                    addItems(resp.PATCH.ITEM);
                    break;
                case DataSourceType.SELFUPDATE:
                    Func<ORCAInfoResp> f3 = () =>
                    {
                        resp = null;

                        // In self-update test mode the delegate posts to the test endpoint and
                        // returns without reaching the regular endpoint. The request body is the
                        // same in both branches.
                        if (true == systemInfo.SelfUpdateTestMode)
                        {
                            var modelRevInfoParam = new ModelRevInfoReq()
                            {
                                XMLVERSION = "3.0",
                                SN = systemInfo.SerialNumber,
                                REGION = systemInfo.Region,
                                OS = systemInfo.OS,
                                LANG = systemInfo.Language,
                                CLIENTVERSION = systemInfo.ClientVersion,
                                ETC = string.Empty,
                                TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                            };

                            HttpResponseMessage response1 = client.PostAsJsonAsync("api/ORCATESTSELFUPDATEInfo", modelRevInfoParam).Result;
                            if (response1.IsSuccessStatusCode)
                            {
                                resp = response1.Content.ReadAsAsync<ORCAInfoResp>().Result;
                            }
                            return resp;
                        }

                        var modelRevInfoParam2 = new ModelRevInfoReq()
                        {
                            XMLVERSION = "3.0",
                            SN = systemInfo.SerialNumber,
                            REGION = systemInfo.Region,
                            OS = systemInfo.OS,
                            LANG = systemInfo.Language,
                            CLIENTVERSION = systemInfo.ClientVersion,
                            ETC = string.Empty,
                            TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                        };

                        HttpResponseMessage response2 = client.PostAsJsonAsync("api/ORCASELFUPDATEInfo", modelRevInfoParam2).Result;
                        if (response2.IsSuccessStatusCode)
                        {
                            resp = response2.Content.ReadAsAsync<ORCAInfoResp>().Result;
                        }

                        return resp;
                    };

                    resp = sc.CallSvrIf(f3);

                    // Unlike the other sources, no revision comparison is made, so any SUCC reply
                    // is accepted.
                    if (resp == null || resp.Result != "SUCC")
                    {
                        Log.Warning("Server inferface ORCASELFUPDATEInfo failed.");
                        Log.Verbose("Leave ServerInterface::getORCAInfo");
                        return null;
                    }

                    addItems(resp.SELFUPDATE.ITEM);
                    break;
                case DataSourceType.POLICY:
                    Func<ORCAInfoResp> f4 = () =>
                    {
                        resp = null;

                        ModelRevInfoReq modelRevInfoParam = new ModelRevInfoReq()
                        {
                            XMLVERSION = "3.0",
                            SN = systemInfo.SerialNumber,
                            REGION = systemInfo.Region,
                            OS = systemInfo.OS,
                            LANG = systemInfo.Language,
                            CLIENTVERSION = systemInfo.ClientVersion,
                            ETC = string.Empty,
                            TESTMODE = systemInfo.TestMode ? "TEST" : "NONE",
                        };

                        HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAPOLICYInfo", modelRevInfoParam).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            resp = response.Content.ReadAsAsync<ORCAInfoResp>().Result;
                        }

                        return resp;
                    };

                    resp = sc.CallSvrIf(f4);

                    // POLICY carries a single POLICYURL entry rather than an ITEM list, and that
                    // entry's HASHCODE must equal rev.
                    if (resp == null || resp.Result != "SUCC" || resp.POLICYURL.HASHCODE != rev)
                    {
                        Log.Warning("Server inferface ORCAPOLICYInfo failed.");
                        Log.Verbose("Leave ServerInterface::getORCAInfo");
                        return null;
                    }

                    // addItem applies the same hash-based duplicate check as addItems to the
                    // single entry.
                    addItem(resp.POLICYURL);
                    break;
            }

            Log.Verbose("Leave ServerInterface::getORCAInfo");
            return xmlInfo;

            //
            // <Local function(s)>
            // 
            void addItems(List<TypeSWItem> items)
            {
                // Items whose HASHCODE is already in xmlInfo are skipped, so the first item for a
                // hash wins and later duplicates are dropped. Otherwise the input order is kept.
                foreach (TypeSWItem item in items)
                {
                    if (false == xmlInfo.Any(i => i.hashCode == item.HASHCODE))
                    {
                        xmlInfo.Add(new XMLInfo() { hashCode = item.HASHCODE, fURL = item.FURL, });
                    }
                }
            }
            void addItem(TypeMessageList item)
            {
                if (false == xmlInfo.Any(i => i.hashCode == item.HASHCODE))
                {
                    xmlInfo.Add(new XMLInfo() { hashCode = item.HASHCODE, fURL = item.FURL, });
                }
            }
        }

        /// <summary>
        /// Posts the history string inside ActionInfoforJSONReq and returns true only when the
        /// reply's Result is "1"; this endpoint does not use SUCC. A null reply, any other Result,
        /// or an exception gives false. Exceptions are logged, not rethrown.
        /// </summary>
        public bool sendHistory(string jsnHistory)
        {
            Log.Verbose("Enter ServerInterface::sendHistoryAsync");
            bool result = false;
            try
            {
                ActionInfoResp resp = null;

                ServerCaller<ActionInfoResp> sc = new ServerCaller<ActionInfoResp>();
                Func<ActionInfoResp> f = () =>
                {
                    ActionInfoforJSONReq actionInfoParam = new ActionInfoforJSONReq()
                    {
                        JSON = jsnHistory,
                    };

                    HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAACTIONInfoforJSON", actionInfoParam).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        resp = response.Content.ReadAsAsync<ActionInfoResp>().Result;
                    }

                    return resp;
                };

                resp = sc.CallSvrIf(f);

                result = resp != null && resp.Result == "1";
            }
            catch (Exception e)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Error(strClassName + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
                return false;
            }

            Log.Verbose("Leave ServerInterface::sendHistoryAsync");
            return result;
        }

        /// <summary>
        /// Asks for the expected CRC of a file by name and type through a GET query string, with
        /// fileName and fileType inserted as given. The blocking ServerCaller call runs on a
        /// thread-pool task, so the awaiting caller is not blocked. Returns the CRC on SUCC and
        /// null otherwise; exceptions are logged and also give null.
        /// </summary>
        public async Task<string> GetCRCCode(string fileName, string fileType)
        {
            Log.Verbose("Enter ServerInterface::GetCRCCode");
            string ret = null;
            try
            {                
                ServerCaller<FileCRCResp> sc = new ServerCaller<FileCRCResp>();
                Func<FileCRCResp> f = () =>
                {
                    HttpResponseMessage response = client.GetAsync(string.Format("api/ORCAFileIntegrity?xmlversion={0}&filename={1}&filetype={2}", "3.0", fileName, fileType)).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsAsync<FileCRCResp>().Result;
                    }
                    return null;
                };
                FileCRCResp resp = await Task<FileCRCResp>.Factory.StartNew(() => { return sc.CallSvrIf(f); });

                if (resp != null && resp.Result == "SUCC")
                {
                    ret = resp.CRC;
                }
                else
                {
                    Log.Warning("Fail to get CRC information from server.(" + fileName + ")");
                    ret = null;
                }                
            }
            catch (Exception e)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Error(strClassName + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }

            Log.Verbose("Leave ServerInterface::GetCRCCode");
            return ret;
        }

        /// <summary>
        /// Asks the DownloadCenter SOAP service for derived model names that match keyword. Returns
        /// an empty list when no reply comes back, when ResultInfo is missing or its ResultCode is
        /// non-zero, or when DerivedModel is null. Otherwise the names are copied in the service's
        /// order. Exceptions are not caught here.
        /// </summary>
        public async Task<List<string>> GetModelListByKeyword(string keyword)
        {
            ServerCaller<ModelList> sc = new ServerCaller<ModelList>();
            Log.Verbose("Enter ServerInterface::GetModelListByKeyword");

            Func<ModelList> f = () =>
            {
                // A new SOAP client is made per delegate call, with its operation timeout set to
                // the same OperationTimeoutSec as the HTTP client.
                DownloadCenterSoapClient WSCall = new DownloadCenterSoapClient();
                WSCall.InnerChannel.OperationTimeout = new TimeSpan(0, 0, OperationTimeoutSec);
                return WSCall.GetModelListBykeyword(keyword, "");
            };
            ModelList list = await Task<ModelList>.Factory.StartNew(() => { return sc.CallSvrIf(f); });

            List<string> models = new List<string>();

            if (list == null)
            {
                Log.Warning("Cannot get model information from server.(Keyword: " + keyword + ")");
                return models;
            }

            if (list.ResultInfo != null && list.ResultInfo.ResultCode == 0)
            {
                if (list.DerivedModel != null)
                {
                    foreach (string item in list.DerivedModel)
                    {
                        models.Add(item);
                    }
                }
            }

            Log.Verbose("Leave ServerInterface::GetModelListByKeyword");
            return models;
        }

        /// <summary>
        /// Same pattern as GetModelListByKeyword, for the supported OS names of one model. An empty
        /// list stands for every failure, and a null reply returns before the leave log is written.
        /// </summary>
        public async Task<List<string>> GetSupportedOSByModel(string model)
        {
            ServerCaller<OSList> sc = new ServerCaller<OSList>();
            Log.Verbose("Enter ServerInterface::GetSupportedOSByModel");

            Func<OSList> f = () =>
            {
                DownloadCenterSoapClient WSCall = new DownloadCenterSoapClient();
                WSCall.InnerChannel.OperationTimeout = new TimeSpan(0, 0, OperationTimeoutSec);
                return WSCall.GetSupportedOSList(model);
            };
            OSList os = await Task<OSList>.Factory.StartNew(() => { return sc.CallSvrIf(f); });

            List<string> oslist = new List<string>();

            if (os == null)
            {
                return oslist;
            }

            if (os.ResultInfo != null && os.ResultInfo.ResultCode == 0)
            {
                if (os.OS != null)
                {
                    foreach (string item in os.OS)
                    {
                        oslist.Add(item);
                    }
                }
            }

            Log.Verbose("Leave ServerInterface::GetSupportedOSByModel");
            return oslist;
        }

        /// <summary>
        /// Returns the model code. It returns an empty string when there is no reply, ResultCode is
        /// non-zero, ModelCode1 is null, or an exception occurs; exceptions are logged as warnings.
        /// </summary>
        public async Task<string> GetModelCodeByName(string modelName)
        {
            Log.Verbose("Enter ServerInterface::GetModelCodeByName");
            string modelCode = "";
            try
            {
                ServerCaller<ModelCode> sc = new ServerCaller<ModelCode>();
                Func<ModelCode> f = () =>
                {
                    DownloadCenterSoapClient WSCall = new DownloadCenterSoapClient();
                    WSCall.InnerChannel.OperationTimeout = new TimeSpan(0, 0, OperationTimeoutSec);
                    return WSCall.GetModelCode(modelName);
                };
                ModelCode rt = await Task<ModelCode>.Factory.StartNew(() => { return sc.CallSvrIf(f); });

                if (rt == null)
                {
                    Log.Warning("Cannot get model code from server.(modelName: " + modelName + ")");
                    Log.Verbose("Leave ServerInterface::GetModelCodeByName");
                    return modelCode;
                }

                if (rt.ResultInfo != null && rt.ResultInfo.ResultCode == 0)
                {
                    if (rt.ModelCode1 != null)
                    {
                        modelCode = rt.ModelCode1;
                    }
                }
            }
            catch (Exception ex)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Warning(strClassName + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            Log.Verbose("Leave ServerInterface::GetModelCodeByName");
            return modelCode;
        }

        /// <summary>
        /// Builds the downloadable HDM package list for a model and OS and wraps it in an IPC
        /// Message. It reuses the ORCAHDMInfo request but puts modelCode in SN and os in OS, and
        /// leaves REGION, LANG and ETC empty. The method contains no await, so the ServerCaller
        /// call runs on the calling thread. No reply gives status Error with a serialized
        /// Network_Error. Any reply, even one without SUCC, gives status End with a list that may
        /// be empty.
        /// </summary>
        public async Task<Message> GetDownloadSWListByModel(string modelCode, string os)
        {
            ORCAInfoResp resp = null;

            ServerCaller<ORCAInfoResp> sc = new ServerCaller<ORCAInfoResp>();
            Log.Verbose("Enter ServerInterface::GetDownloadSWListByModel");
            Message retMessage = new Message();

            Func<ORCAInfoResp> f = () =>
            {
                resp = null;

                var ORCAInfoParam = new ModelRevInfoReq()
                {
                    XMLVERSION = "3.0",
                    SN = modelCode,
                    REGION = "",
                    OS = os,
                    LANG = "",
                    CLIENTVERSION = SystemInformation.Instance.ClientVersion,
                    ETC = "",
                    TESTMODE = SystemInformation.Instance.TestMode ? "TEST" : "NONE",
                };

                HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAHDMInfo", ORCAInfoParam).Result;
                if (response.IsSuccessStatusCode)
                {
                    resp = response.Content.ReadAsAsync<ORCAInfoResp>().Result;

                }

                return resp;
            };

            resp = sc.CallSvrIf(f);

            List<ItemInfo> downloadList = new List<ItemInfo>();
            if (resp == null)
            {
                Log.Warning("Cannot get download SW list from server.(modelCode: " + modelCode + ", OS: " + os + ")");
                Log.Verbose("Leave ServerInterface::GetDownloadSWListByModel");
                retMessage.content = JsonConverter<ErrorMessageType>.Instance.Serialize(ErrorMessageType.Network_Error);
                retMessage.status = IPCStatus.Error;
                return retMessage;
            }

            if (resp.Result == "SUCC" && resp.HDM != null)
            {
                // When both exist, the SGL test runs second and overwrites the IMG choice, so SGL
                // takes precedence. Only the first match of each prefix is considered.
                TypeSWItem BIImageItem = null;

                if (resp.HDM.ITEM.Any(i => { return i.ID.ToUpper().StartsWith("IMG"); }))
                {
                    BIImageItem = resp.HDM.ITEM.FirstOrDefault(i => { return i.ID.ToUpper().StartsWith("IMG"); });
                }

                if (resp.HDM.ITEM.Any(i => { return i.ID.ToUpper().StartsWith("SGL"); }))
                {
                    BIImageItem = resp.HDM.ITEM.FirstOrDefault(i => { return i.ID.ToUpper().StartsWith("SGL"); });
                }

                List<XMLInfo> xmlInfo = new List<XMLInfo>();
                if (BIImageItem != null)
                {
                    // The chosen item's FURL is paired with the HDM revision as its hash code.
                    // This forms a one-entry source that XMLManager expands into ItemInfo records.
                    xmlInfo.Add(new XMLInfo() { hashCode = resp.HDM.REV, fURL = BIImageItem.FURL });
                    DataSourceInformation dataSource = new DataSourceInformation(DataSourceType.HDM, resp.HDM.REV, false, xmlInfo);

                    // Items whose InstallType contains SYSEXT are left out of the list sent back.
                    downloadList = XMLManager.Instance.getItemInfo(dataSource, false).FindAll(i => !i.InstallType.Contains("SYSEXT"));
                    DataSourceManager.Instance.checkFileSize(downloadList.FindAll(i => i.InstallFileSize == 0 && i.SWCate2 != SWCate.UWA));   // check ins_size == 0 to retreive size from server
                }

            }

            Log.Verbose("Leave ServerInterface::GetDownloadSWListByModel");
            retMessage.content = JsonConverter<List<ItemInfo>>.Instance.Serialize(downloadList);
            retMessage.status = IPCStatus.End;
            return retMessage;
        }

        /// <summary>
        /// Returns the model name for a serial number. It returns "N/A" when there is no reply,
        /// Result is not SUCC, ModelName is null, or an exception occurs.
        /// </summary>
        public async Task<string> GetModelNameBySN(string sn)
        {
            Log.Verbose("Enter ServerInterface::GetModelNameBySN");
            string modelName = "N/A";
            try
            {
                ServerCaller<ModelNameResp> sc = new ServerCaller<ModelNameResp>();
                Func<ModelNameResp> f = () =>
                {
                    HttpResponseMessage response = client.GetAsync(string.Format("api/ORCAModelName?XMLVERSION={0}&SN={1}", "3.0", sn)).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsAsync<ModelNameResp>().Result;
                    }
                    return null;
                };
                ModelNameResp resp = await Task<ModelNameResp>.Factory.StartNew(() => { return sc.CallSvrIf(f); });

                if (resp == null)
                {
                    Log.Warning("Cannot get model name from server.(S/N: " + sn + ")");
                    Log.Verbose("Leave ServerInterface::GetModelNameBySN");
                    return modelName;
                }

                if (resp.ModelName != null && resp.Result == "SUCC")
                {
                    modelName = resp.ModelName;
                }
            }
            catch (Exception e)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Warning(strClassName + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }

            Log.Verbose("Leave ServerInterface::GetModelNameBySN");
            return modelName;
        }

        /// <summary>
        /// Sends a GET to furl, following redirects with a 30-second timeout, and returns the
        /// response's Content-Length without reading the body. Returns 0 on any exception, and
        /// HttpWebResponse reports -1 when the server sends no length.
        /// </summary>
        public long GetFileSize(string furl)
        {
            string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
            string methodName = MethodBase.GetCurrentMethod().Name;

            long len = 0;
            try
            {
                Log.Verbose("Enter " + strClassName + "::" + methodName + ">furl:" + furl);
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(furl);
                http.Timeout = 30 * 1000;	//30 seconds
                http.AllowAutoRedirect = true;

                HttpWebResponse r = (HttpWebResponse)http.GetResponse();

                len = r.ContentLength;
                Log.Verbose("Leave " + strClassName + "::" + methodName);

                r.Dispose();
            }
            catch (Exception e)
            {
                Log.Warning(strClassName + ">" + methodName + " : " + furl + ", " + e.Message);
                Log.Verbose(e.StackTrace);
            }
            return len;
        }

        /// <summary>
        /// Rebuilds the UWA entries of list from the server's app list. Existing entries with
        /// ModelRev UWA are removed only after a non-null reply, so a failed call leaves list
        /// unchanged. A reply entry is added only when AppID and Version are non-empty and some
        /// item in DataSourceManager.AllItems has VerifyPara1 equal to that AppID. Exceptions are
        /// logged and swallowed.
        /// </summary>
        public void GetUWAUpdateInfo(List<ItemInfo> list)
        {
            try
            {
                ServerCaller<List<UWAInfoResp>> sc = new ServerCaller<List<UWAInfoResp>>();
                List<UWAInfoResp> resp = null;
                Func<List<UWAInfoResp>> f = () =>
                {
                    resp = null;

                    // The body is an empty JSON string, so no client data is sent.
                    HttpResponseMessage response = client.PostAsJsonAsync("api/ORCAUWAInfo", "").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        resp = response.Content.ReadAsAsync<List<UWAInfoResp>>().Result;
                    }

                    return resp;
                };

                resp = sc.CallSvrIf(f);

                if (resp == null)
                {
                    Log.Warning("Cannot get uwaupdate info from server.");
                    Log.Verbose("Leave ServerInterface::GetUWAUpdateInfo");
                    return;
                }

                list.RemoveAll(i => i.ModelRev == "UWA");

                foreach (var res in resp)
                {
                    // Each copied field repeats the Find, and all four lookups return the same
                    // first catalog item matching the AppID.
                    if (DataSourceManager.Instance.AllItems.Any(i => i.VerifyPara1 == res.AppID)
                        && string.IsNullOrEmpty(res.AppID) == false
                        && string.IsNullOrEmpty(res.Version) == false)
                    {
                        var xmlInfo = new ItemInfo()
                        {
                            CISCode = DataSourceManager.Instance.AllItems.Find(i => i.VerifyPara1 == res.AppID).CISCode,
                            Guid = Guid.NewGuid(),
                            Version = res.Version,
                            ModelRev = "UWA",
                            DataSourceType = DataSourceType.PATCH,
                            MultiLangTitle = DataSourceManager.Instance.AllItems.Find(i => i.VerifyPara1 == res.AppID).MultiLangTitle,
                            MultiLangDesc = DataSourceManager.Instance.AllItems.Find(i => i.VerifyPara1 == res.AppID).MultiLangDesc,
                            Thumbnail = DataSourceManager.Instance.AllItems.Find(i => i.VerifyPara1 == res.AppID).Thumbnail,

                            SWCate2 = SWCate.UWA,
                            ItemType = "SOFTWARE",
                            MediaType = "SM2",
                            MediaSequence = 20000,

                            VerifyType = CheckType.UWAID,
                            VerifyAttribute = res.Version,
                            VerifyRoot = res.PFN,
                            VerifyPara1 = res.AppID,

                            InstallType = "PSTEXE",
                            AND = "",
                            TargetCISCode = "",
                        };

                        var procValue = new Dictionary<string, string>();
                        procValue.Add("PACKAGE_FAMILY_NAME", res.PFN);
                        procValue.Add("UWA_VERSION", res.Version);
                        // Records the package family name, the server's version and the relation
                        // "<" under ProcType.UWA_VERSION for the install-condition check.
                        procValue.Add("OP_RELATION", "<");

                        xmlInfo.ProcCondition.Add(new ProcInfo(ProcType.UWA_VERSION,procValue)); 
                        // New entries start as NOT_INSTALLED, with the condition not yet
                        // evaluated.
                        xmlInfo.status = new ItemStatus(VerifyResult.NOT_INSTALLED, ConditionResult.CONDITION_NOT_AVAILABLE);

                        list.Add(xmlInfo);
                    }
                }

            }
            catch (Exception e)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Warning(strClassName + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }
        }

        /// Get BIOS list by send POST protocol
        public void GetBIOSUpdateInfo(List<ItemInfo> list)
        {
            // Sends the machine's serial number and current BIOS version. When the reply names a
            // BIOS file (ID and Version both non-empty), it adds one BIOS ItemInfo to list and
            // replaces earlier entries whose ModelRev is BIOS. list is unchanged on a null reply,
            // an empty ID or Version, or when the file is already in the catalog. Exceptions,
            // including a Version too short for the substrings below, are logged and swallowed.
            try
            {
                ServerCaller<BIOSInfoResp> sc = new ServerCaller<BIOSInfoResp>();
                BIOSInfoResp resp = null;
                // The request is built once, outside the delegate, so a repeated call sends the
                // same serial number and BIOS version.
                var req = new BIOSInfoReq()
                {
                    SerialNumber = SU3.Information.SystemInformation.Instance.SerialNumber,
                    BIOSVersion = SU3.Information.SystemInformation.Instance.BIOSVersion,
                };
               
                Func<BIOSInfoResp> f = () =>
                {
                    resp = null;

                    HttpResponseMessage response = client.PostAsJsonAsync("api/ORCABIOSInfo", req).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        resp = response.Content.ReadAsAsync<BIOSInfoResp>().Result;
                    }

                    return resp;
                };

                resp = sc.CallSvrIf(f);

                if (resp == null)
                {
                    Log.Warning("Cannot get biosupdate info from server.(BIOSVersion: " + req.BIOSVersion + ")");
                    Log.Verbose("Leave ServerInterface::GetBIOSUpdateInfo");
                    return;
                }

                if (string.IsNullOrEmpty(resp.ID) == false && string.IsNullOrEmpty(resp.Version) == false)
                {
                    // The CIS code is "0000000", then Version's characters at indexes 3 to 5, then
                    // "0", then characters 1 and 2. For Version "A12345" that gives "0000000" +
                    // "345" + "0" + "12" = "0000000345012". Version needs at least six characters,
                    // or Substring throws.
                    string cisCode = string.Format("0000000{0}0{1}", resp.Version.Substring(3, 3), resp.Version.Substring(1, 2));

                    //already in source list
                    if(DataSourceManager.Instance.AllItems.Any(i=>i.InstallPara1 == resp.FilePathName) == true)
                    {
                        // Returning here leaves any BIOS entries already in list untouched.
                        return;
                    }

                    // The download URL, install path and install file all come from FilePathName,
                    // and the server's FileSize becomes the install size. AutoInstall is true
                    // unless the server's AutoInstall is null, empty or "N" in any case, so "Y" or
                    // any other value enables it.
                    var xmlInfo = new ItemInfo()
                    {
                        CISCode = cisCode,
                        Guid = Guid.NewGuid(),
                        Version = resp.Version,
                        ModelRev = "BIOS",
                        DataSourceType = DataSourceType.PATCH,
                        FURL = string.Format("http://bios-service.example/upload/biosupdateitem/{0}", resp.FilePathName),

                        InstallPath = resp.FilePathName,
                        InstallFile = resp.FilePathName,
                        InstallPara1 = string.Empty,
                        InstallPara2 = string.Empty,
                        InstallFileSize = resp.FileSize,

                        MultiLangTitle = LocalizedStringManager.Instance.GetString("Drivers_SystemBios_Title"),
                        MultiLangDesc = LocalizedStringManager.Instance.GetString("Drivers_SystemBios_Desc"),

                        SWCate2 = SWCate.RE_INSTALL,

                        ItemType = "SOFTWARE",
                        MediaType = "SM1",
                        MediaSequence = 20000,

                        VerifyType = CheckType.NoVerify,
                        VerifyAttribute = resp.Version,

                        InstallType = "PSTEXE",
                        AND = "",
                        TargetCISCode = "",

                        AutoInstall = !(string.IsNullOrEmpty(resp.AutoInstall) || resp.AutoInstall.ToUpper() == "N"),
                    };

                    var procValue = new Dictionary<string, string>();
                    procValue.Add("BIOS_VERSION", resp.Version);
                    procValue.Add("OP_RELATION", "<");

                    xmlInfo.ProcCondition.Add(new ProcInfo(ProcType.BIOS, procValue));
                    xmlInfo.status = new ItemStatus(VerifyResult.NOT_INSTALLED, ConditionResult.CONDITION_NOT_AVAILABLE);

                    // Old BIOS entries are removed only at this point, so every earlier return
                    // leaves them in place.
                    list.RemoveAll(i => i.ModelRev == "BIOS");                  
                    list.Add(xmlInfo);
                }

            }
            catch (Exception e)
            {
                string strClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;

                Log.Warning(strClassName + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }
        }

        /// <summary>
        /// Posts the statistics payload and returns the server's string reply, or an empty string
        /// when the HTTP status is not success. The blocking call runs on a thread-pool task, and
        /// no exceptions are caught here.
        /// </summary>
        public async Task<string> ReportStat(string payload)
        {
            ServerCaller<string> sc = new ServerCaller<string>();
            Func<string> f = () =>
            {
                string response = "";
                // PostAsJsonAsync serializes payload as a JSON string value, so it arrives quoted
                // and escaped rather than as raw JSON.
                HttpResponseMessage Httpresponse = client.PostAsJsonAsync("api/SUStat", payload).Result;
                if (Httpresponse.IsSuccessStatusCode)
                {
                    response = Httpresponse.Content.ReadAsAsync<string>().Result;
                }
                return response;
            };

            return await Task<string>.Factory.StartNew(() => { return sc.CallSvrIf(f); });
        }
    }
}
