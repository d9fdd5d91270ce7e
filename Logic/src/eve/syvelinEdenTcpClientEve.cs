/*
 * Wraps two Eden TCP connections to one server into a single client: a command connection that
 * carries every outgoing request frame, and a monitor connection whose incoming frames reach the
 * handlers. Start and Stop drive both connections in a fixed order. A status bit mask records
 * which connection has reported ready; once both have, the monitor's unique ID is sent through the
 * command connection and OnReady fires. Each Query and Send method builds one frame from a
 * payload, a scope and a parameter ID, then queues it on the command connection. Download and
 * upload progress live in shared state objects that monitor frames update, and subclasses observe
 * them through virtual On methods that by default only write to the console.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace eve
{
    /// <summary>
    /// Owns the two connections and the download and upload state. Every handler and Query method
    /// below works on these private fields, so one instance represents one session with the server.
    /// </summary>
    public class syvelinEdenTcpClientEve
    {
        #region Configuration Classes
        /// <summary>
        /// Read-only view of a configuration download, passed to OnDownloadConfiguration. The
        /// percentage is a ratio of received to announced bytes, so it reads 0.25 after a quarter
        /// of the file rather than 25. Clone gives a copy that later monitor frames will not
        /// change.
        /// </summary>
        public interface IDownloadConfiguration
        {
          bool IsEnd();
          UInt64 GetServerBytes();
          UInt64 GetReceivedBytes();
          float GetPercentage();
          int GetError();
          string GetInfo();
          string GetClientFile();
          string GetClientMd5File();
          string GetServerMd5File();
          IDownloadConfiguration Clone();
        }
  
        /// <summary>
        /// Read-only view of an upload, passed to OnUploadConfiguration; it mirrors the download
        /// view with sent bytes in place of received bytes.
        /// </summary>
        public interface IUploadConfiguration
        {
          bool IsEnd();
          int GetError();
          string GetInfo();
          UInt64 GetClientBytes();
          UInt64 GetSentBytes();
          float  GetPercentage();
          string GetClientFile();
          string GetClientMd5File();
          string GetServerMd5File();
          IUploadConfiguration Clone();
        }
        
        /// <summary>
        /// Mutable download state. QueryDownloadConfiguration and update_download_configuration
        /// write its public fields as response frames arrive, and the getters expose them through
        /// the interface.
        /// </summary>
        public class DownloadConfiguration : IDownloadConfiguration
        {
          /// <summary>
          /// A fresh or reset object has bInProcess false, so it reports ended even before any
          /// download has begun.
          /// </summary>
          public bool IsEnd() { return !bInProcess; }
          public UInt64 GetServerBytes() { return ulServerDbBytes; }
          public UInt64 GetReceivedBytes() { return ulReceivedBytes; }
          public float  GetPercentage() { return fPercentage; }
          public int GetError() { return iError; }
          public string GetInfo() { return strError; }
          public string GetClientFile() { return strClientDbFile; }
          public string GetClientMd5File() { return strClientMd5; }
          public string GetServerMd5File() { return strServerMd5; }
          /// <summary>
          /// Copies every field into a new object; strings are immutable, so sharing their
          /// references keeps the copy independent of later updates.
          /// </summary>
          public IDownloadConfiguration Clone()
          {
               var cloned = new DownloadConfiguration();
               cloned.bInProcess = bInProcess;
               cloned.ulServerDbBytes = ulServerDbBytes;
               cloned.ulReceivedBytes = ulReceivedBytes;
               cloned.fPercentage = fPercentage;
               cloned.iError = iError;
               cloned.strError = strError;
               cloned.strClientDbFile = strClientDbFile;
               cloned.strClientMd5 = strClientMd5;
               cloned.strServerMd5 = strServerMd5;
               return cloned;
          }
        
          /// <summary>
          /// True from QueryDownloadConfiguration until update_download_configuration reports an
          /// end. While true, each monitor frame is routed through the download logic, and a second
          /// download request is refused.
          /// </summary>
          public bool bInProcess;
          /// <summary>
          /// Total size announced by the server in a ULong response; zero until then.
          /// </summary>
          public UInt64 ulServerDbBytes;
          /// <summary>
          /// Sum of the BLOB payload sizes appended to the client file so far.
          /// </summary>
          public UInt64 ulReceivedBytes;
          public float  fPercentage;
          /// <summary>
          /// 0 for a verified or already synced database; 1 for a write or MD5 failure; 2 to 4 copy
          /// the server end code of the same number.
          /// </summary>
          public int    iError;
          /// <summary>
          /// Holds the text of the current step as well as error messages, which is why GetInfo
          /// returns it.
          /// </summary>
          public string strError;
          public string strClientDbFile;
          /// <summary>
          /// Lowercase hex MD5 reported by the server, compared with the hash of the downloaded
          /// file when the transfer ends.
          /// </summary>
          public string strClientMd5;
          public string strServerMd5;
          
          
          public DownloadConfiguration()
          {
             init();
          }
          
          /// <summary>
          /// Resets every field to its empty value. QueryDownloadConfiguration calls it before each
          /// new download so nothing carries over from the previous one.
          /// </summary>
          public void init()
          {
             bInProcess      = false;
             ulServerDbBytes = 0;
             ulReceivedBytes = 0;
             fPercentage     = 0;
             iError          = 0;
             strError        = "";
             strClientDbFile = "";
             strClientMd5    = "";
             strServerMd5    = "";
          }
        }
        
        
        /// <summary>
        /// Mutable upload state filled by QueryUploadConfiguration; unlike the download state, it
        /// also carries the block size and a server size limit.
        /// </summary>
        public class UploadConfiguration : IUploadConfiguration
        {
          public bool IsEnd() { return !bInProcess; }
          public int GetError() { return iError; }
          public string GetInfo() { return strError; }
          /// <summary>
          /// The client byte count comes from ulFileSourceSize and the sent count from ulOffset, so
          /// progress is the offset into the source file.
          /// </summary>
          public UInt64 GetClientBytes() { return ulFileSourceSize; }
          public UInt64 GetSentBytes() { return ulOffset; }
          public float  GetPercentage() { return fPercentage; }
          public string GetClientFile() { return strFileSource; }
          public string GetClientMd5File() { return strClientMd5; }
          public string GetServerMd5File() { return strServerMd5; }
          public IUploadConfiguration Clone()
          {
               var cloned = new UploadConfiguration();
               cloned.bInProcess = bInProcess;
               cloned.ulBlockSize  = ulBlockSize;
               cloned.ulOffset = ulOffset;
               cloned.fPercentage = fPercentage;
               cloned.iError = iError;
               cloned.strError = strError;
               cloned.ulServerMaxDbBytes = ulServerMaxDbBytes;
               cloned.ulFileSourceSize = ulFileSourceSize;
               cloned.strFileSource = strFileSource;
               cloned.strServerDbFile = strServerDbFile;
               cloned.strClientMd5 = strClientMd5;
               cloned.strServerMd5 = strServerMd5;
               return cloned;
          }      
          
          public bool bInProcess;
          /// <summary>
          /// Bytes per chunk. init sets 524288 (512 KiB), the same as the default blockSize of
          /// QueryUploadConfiguration.
          /// </summary>
          public UInt64 ulBlockSize;
          public UInt64 ulOffset;
          public float  fPercentage;
          public int    iError;
          public string strError;
          public UInt64 ulServerMaxDbBytes;
          public UInt64 ulFileSourceSize;
          public string strFileSource;
          /// <summary>
          /// Server-side file name. QueryUploadConfiguration sets it to a fixed hidden name and
          /// first deletes that file on the server.
          /// </summary>
          public string strServerDbFile;
          public string strClientMd5;
          public string strServerMd5;
          
          
          public UploadConfiguration()
          {
             init();
          }
          
          public void init()
          {
             bInProcess      = false;
             ulBlockSize     = 524288;
             ulOffset        = 0;
             fPercentage     = 0;
             iError          = 0;
             strError        = "";
             ulServerMaxDbBytes = 0;
             ulFileSourceSize   = 0;
             strFileSource      = "";
             strServerDbFile    = "";
             strClientMd5       = "";
             strServerMd5       = "";
          }
        }
        #endregion
        
        /// <summary>
        /// Maps a parameter type name to the Eden value type used for its payload, by exact,
        /// case-sensitive comparison. For example, "ParameterSlider" gives Float and
        /// "ParameterCamera" gives String. Any name not listed, including null, falls through to
        /// UnKnown, because string equality with null is simply false.
        /// </summary>
        public static syvelinEValue EveValueTypeToEdenValueType(string strEvetype)
        {
            if(strEvetype == "ParameterHDScene" || strEvetype == "ParameterVRScene" || strEvetype == "ParameterAlert" || strEvetype == "ParameterByte" || strEvetype == "ParameterSwitch" || strEvetype == "ParameterSwitchRelease" || strEvetype == "ParameterShutter")
            {
               return syvelinEValue.UChar;
            }
            else if(strEvetype == "ParameterTuner" || strEvetype == "ParameterThermo" || strEvetype == "ParameterSlider")
            {
               return syvelinEValue.Float;
            }
            else if(strEvetype == "ParameterColor")
            {
               return syvelinEValue.UInt;
            }
            else if(strEvetype == "ParameterCamera" || strEvetype == "ParameterInfo")
            {
               return syvelinEValue.String;
            }
            else if(strEvetype == "ParameterThermoChronoWeek")
            {
               return syvelinEValue.BLOB;
            }
            else
               return syvelinEValue.UnKnown;
        }
        
//Handlers        
        public syvelinEdenTcpClient.NetworkIsChangedPtr networkIsChangedCallBack { set { m_command.networkIsChangedCallBack = value; m_monitor.networkIsChangedCallBack = value; } }
        

//Objects        
        private UInt32 m_status;

        /// <summary>
        /// Receives server frames. Its onMonitorFrameCallBack is the only frame handler wired up in
        /// the constructor, so download responses are seen through this connection.
        /// </summary>
        private syvelinEdenTcpClient m_monitor    = new syvelinEdenTcpClient();
        /// <summary>
        /// Sends every request frame queued by the Query and Send methods.
        /// </summary>
        private syvelinEdenTcpClient m_command    = new syvelinEdenTcpClient();

        /// <summary>
        /// Shared with monitor_OnMonitorFrame, which updates it from the monitor's frame callback;
        /// only one download can be in progress at a time.
        /// </summary>
        private DownloadConfiguration m_oDownloadConfiguration = new DownloadConfiguration();
        private UploadConfiguration   m_oUploadConfiguration   = new UploadConfiguration();

//Constructor        
        public syvelinEdenTcpClientEve()
        {
            // m_status is a bit mask: 0x01 is set when the monitor reports ready and 0x02 when the
            // command connection does. Starting at 0 means neither is ready.
            m_status                            = 0;

            // Each connection's callbacks go to its own private handler, which tags messages with
            // [COMMAND] or [MONITOR] before forwarding them to the shared virtual events.
            m_command.onReadyCallBack                = new syvelinEdenTcpClient.OnReadyPtr(command_OnReady);
            m_command.onConnectionCallBack           = new syvelinEdenTcpClient.OnConnectionPtr(command_OnConnection);
            m_command.onAuthenticationResponseCallBack   = new syvelinEdenTcpClient.OnAuthenticationResponsePtr(command_OnAuthenticationResponse);            

            m_monitor.onReadyCallBack                = new syvelinEdenTcpClient.OnReadyPtr(monitor_OnReady);
            m_monitor.onConnectionCallBack           = new syvelinEdenTcpClient.OnConnectionPtr(monitor_OnConnection);
            m_monitor.onAuthenticationResponseCallBack   = new syvelinEdenTcpClient.OnAuthenticationResponsePtr(monitor_OnAuthenticationResponse);            
            // Only the monitor connection gets a frame callback here.
            m_monitor.onMonitorFrameCallBack         = new syvelinEdenTcpClient.OnMonitorFramePtr(monitor_OnMonitorFrame);
        }

//Destructor        
        ~syvelinEdenTcpClientEve()
        {
          try
          {
            // Runs at garbage collection, so both connections are stopped even if the owner never
            // called Stop.
            Stop();
          }
          catch(Exception)
          {
            //Eden API can throw exceptions when there are errors, but it should not throw any exception in destructors, 
            //so we should catch the exception in case of error.
          }
        }
        #region Network Commands
        /// <summary>
        /// Starts the command connection first and starts the monitor only if that succeeds,
        /// returning the first nonzero error. The third argument is false for the command
        /// connection and true for the monitor. If the monitor fails, the command connection stays
        /// started.
        /// </summary>
        public int Start(string strHost, UInt16 usPort, string strUserName, string strPassword)
        {
            int iError;
            
            iError = m_command.Start(strHost, usPort, false, strUserName, strPassword);
            
            if(iError != 0)
            {
               return iError;
            }
            
            iError = m_monitor.Start(strHost, usPort, true, strUserName, strPassword);
            
            return iError;
        }
        
        /// <summary>
        /// Stops the command connection and then the monitor. A nonzero error from the command
        /// connection returns at once and leaves the monitor running.
        /// </summary>
        public int Stop()
        {
            int iError;
            
            iError = m_command.Stop();
            if(iError != 0)
            {
               return iError;
            }
            
            
            iError = m_monitor.Stop();
  
            return iError;
        }
        
        /// <summary>
        /// Ready only when both connections report ready; this asks them directly instead of
        /// reading the m_status bits.
        /// </summary>
        public bool IsReady()
        {
            return m_monitor.IsReady() && m_command.IsReady();
        }
        
        public string GetUserName()
        {
           return m_command.GetUserName();
        }
        
        /// <summary>
        /// Queues a caller-built frame on the command connection unchanged.
        /// </summary>
        public void AddFrameToQueue(syvelinEdenFrame oFrame)
        {
            m_command.AddFrameToQueue(oFrame);
        }
        #endregion
        
        #region Eden Commands
        
        /// <summary>
        /// Every query below follows the same pattern: a payload, the Consult or Set scope and a
        /// parameter ID, queued on the command connection. No method waits for a reply; any
        /// response must be picked up from monitor frames, as the download flow does.
        /// </summary>
        public void QueryParametersUID()
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsBool(false);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010001u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// The uid is both the payload and the parameter ID. The three queries below instead send
        /// the uid as payload under a fixed parameter ID.
        /// </summary>
        public void QueryParameterValue(UInt32 uid)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUInt(uid);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(uid);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryParameterConfiguration(UInt32 uid)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUInt(uid);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);            
            oFrame.SetParameterID(1010002u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryParameterSettings(UInt32 uid)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUInt(uid);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);            
            oFrame.SetParameterID(1010023u);
            m_command.AddFrameToQueue(oFrame);
        }

        public void QueryParameterUIConfiguration(UInt32 uid)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUInt(uid);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010004u);
            m_command.AddFrameToQueue(oFrame);
        }
                        
        /// <summary>
        /// An empty name falls back to the command connection's user name, so the default asks for
        /// the current user.
        /// </summary>
        public void QueryUserUI(string strUserName = "")
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            string strUser = (strUserName == "" ? GetUserName() : strUserName);
            oFrame.SetAsString(strUser);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010005u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// Sends the UI as JSON whose base64 field holds the UTF-8 bytes of the XML encoded in
        /// Base64, so quotes and angle brackets in the XML cannot disturb the JSON. The user name
        /// is inserted as given. This uses the same parameter ID as QueryUserUI but with Set scope.
        /// </summary>
        public void QuerySendUserUI(string strUserName, string strXMLUI)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            string strData = "{\"key\":\"" + strUserName + "\",\"base64\":\"" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strXMLUI)) + "\"}";
            oFrame.SetAsString(strData);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010005u);
            m_command.AddFrameToQueue(oFrame);
        }

        /// <summary>
        /// The unsigned char 0 payload carries no data; the ID alone selects the query.
        /// update_download_configuration stores this query's response as the server MD5.
        /// </summary>
        public void QueryDbMd5()
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010007u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryDbMaxSize()
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010008u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryClientLevel()
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010009u);
            m_command.AddFrameToQueue(oFrame);
        }

        /// <summary>
        /// Folder and file operations send the path as a string with Set scope; create and delete
        /// differ only in parameter ID.
        /// </summary>
        public void QueryFolderCreate(string strFolder) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(strFolder);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010011u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryFolderDelete(string strFolder) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(strFolder);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010010u);
            m_command.AddFrameToQueue(oFrame);
        }

        public void QueryFileCreate(string strFile) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(strFile);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010013u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryFileDelete(string strFile) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(strFile);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010012u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// Builds one append frame from a slice of a local file. Byte 0 holds the length of the
        /// UTF-8 destination name, then comes the name, then blockSize bytes read from
        /// strSourceFile at offset. For a 4-byte name and blockSize 10, the payload is 15 bytes,
        /// with the chunk starting at index 5. Errors such as a missing file are printed to the
        /// console, and no frame is queued.
        /// </summary>
        public void QueryFileAppendData(string strDestinationFile, string strSourceFile, int offset, int blockSize)
        {
          try
          {
            
            UTF8Encoding oEncoding = new UTF8Encoding();
            byte[] dest_file_bytes = oEncoding.GetBytes(strDestinationFile);
            byte[] data = new byte[1+dest_file_bytes.Length+blockSize];
            // The name length occupies a single byte, so a name of 300 UTF-8 bytes would be stored
            // as 44.
            data[0] = (byte)dest_file_bytes.Length;
            System.Buffer.BlockCopy(dest_file_bytes, 0, data, 1, dest_file_bytes.Length);
            
            // ReadWrite sharing lets the file be read while another handle has it open for
            // writing.
            System.IO.FileStream oFile = System.IO.File.Open(strSourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            oFile.Seek(offset, System.IO.SeekOrigin.Begin);
            System.IO.BinaryReader oReader = new System.IO.BinaryReader(oFile);
            byte[] chunk = new byte[blockSize];
            // Near the end of the file, Read can return fewer than blockSize bytes. The rest of
            // chunk keeps its zero initialisation and is copied too, so the frame always carries
            // blockSize bytes.
            oReader.Read(chunk, 0, blockSize);
            System.Buffer.BlockCopy(chunk, 0, data, dest_file_bytes.Length+1, blockSize);
            
            
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsData(data);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010014u);
            m_command.AddFrameToQueue(oFrame);
            oReader.Close();
            oReader = null;
            oFile.Close();
            oFile = null;
          }
          catch (Exception e)
          {
            System.Console.WriteLine(e);
          }
        }
        
        /// <summary>
        /// Begins a configuration download into strFileDestination. A call while one is running
        /// throws inside the try, so the call is only printed and the running download is
        /// untouched. Otherwise the state is reset and marked in progress, and any old destination
        /// file is deleted so chunks append to an empty file. Two frames are then queued: the
        /// server MD5 query, followed by the download request carrying the client's MD5.
        /// </summary>
        public void QueryDownloadConfiguration(string strFileDestination, string strMd5Configuration) 
        {
          try
          {
          
            if(m_oDownloadConfiguration.bInProcess)
            {
               throw(new Exception("Download in precess..."));
            }
            
            m_oDownloadConfiguration.init();
            m_oDownloadConfiguration.bInProcess      = true;
            
            if(System.IO.File.Exists(strFileDestination))
              System.IO.File.Delete(strFileDestination);
            
            m_oDownloadConfiguration.iError          = 0;
            m_oDownloadConfiguration.strError        = "";
            m_oDownloadConfiguration.strClientDbFile = strFileDestination;
            // Lowercased to match the lowercase hex form used for the server MD5 and for computed
            // hashes.
            m_oDownloadConfiguration.strClientMd5    = strMd5Configuration.ToLower();
            
            // Queued first because the end-of-download check compares the file hash with the MD5
            // saved from this query's response.
            QueryDbMd5(); //Force to answer frame with server  serial md5
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            // The request carries the caller's MD5 exactly as given. The server can answer with
            // end code 1 when the database is already synced, and then no data is transferred.
            oFrame.SetAsString(strMd5Configuration);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010006u);
            m_command.AddFrameToQueue(oFrame);
          }
          catch (Exception e)
          {
            System.Console.WriteLine(e);
          }          
        }
        
        /// <summary>
        /// Prepares an upload. It refuses a second one, resets the state, records the block size
        /// and source path, and sets a fixed server file name. It then stores the lowercase MD5 of
        /// the whole source file and queues deletion of that server file. Failures, including a
        /// missing source file, are printed to the console.
        /// </summary>
        public void QueryUploadConfiguration(string strFileSource, int blockSize=524288)
        {
          try
          {
            if(m_oUploadConfiguration.bInProcess)
            {
               throw(new syvelinException(syvelinEError.Failed, "Upload in precess..."));
            }
            
            m_oUploadConfiguration.init();
            m_oUploadConfiguration.bInProcess = true;
            
            System.IO.FileStream fileStream = System.IO.File.OpenRead(strFileSource);
            
            if(fileStream == null)
            {
               m_oUploadConfiguration.bInProcess = false;
               throw(new syvelinException(syvelinEError.Failed, "Can not read file " + strFileSource));
            }
            
            m_oUploadConfiguration.iError				= 0;
            m_oUploadConfiguration.strError				= "";
            m_oUploadConfiguration.ulFileSourceSize   	= 0;
            m_oUploadConfiguration.ulOffset				= 0;
            m_oUploadConfiguration.ulBlockSize			= (UInt64)blockSize;
            m_oUploadConfiguration.fPercentage			= 0;
            m_oUploadConfiguration.strFileSource		= strFileSource;
            m_oUploadConfiguration.strServerDbFile		= ".quameria";
            
            System.Security.Cryptography.MD5 MD5file = System.Security.Cryptography.MD5.Create();
            // ToString gives dashed uppercase pairs such as AB-CD-EF; removing the dashes and
            // lowercasing yields abcdef, the same form used in the download check.
            m_oUploadConfiguration.strClientMd5			= BitConverter.ToString(MD5file.ComputeHash(fileStream)).Replace("-", "").ToLower();
            fileStream.Close();
            
            QueryFileDelete(m_oUploadConfiguration.strServerDbFile);
          }
          catch (Exception e)
          {
            System.Console.WriteLine(e);
          }          
        }
        
        /// <summary>
        /// Asks for the MD5 of a server-side file by its path.
        /// </summary>
        public void QueryFileMd5(string strFile) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(strFile);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010015u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// JSON payload built by concatenation: for md5 abc and file x.db it is
        /// {"md5":"abc","file":"x.db"}, with both values inserted as given.
        /// </summary>
        public void QueryDbChange(string strMd5ServerFile, string strServerFile) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString("{\"md5\":\"" + strMd5ServerFile + "\",\"file\":\"" + strServerFile + "\"}");
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010016u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryServerSerial() 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010017u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// Sends the uid as an unsigned long payload, where the other uid queries use an unsigned
        /// int.
        /// </summary>
        public void QueryParameterReady(UInt32 uid) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsULong(uid);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010018u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void QueryClientsCount() 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010019u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        
        public void QuerySystemTimeStamp() 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(0);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Consult);
            oFrame.SetParameterID(1010021u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// Wraps the message in a CDATA section inside a message element whose level attribute is
        /// the enum's integer value, so text containing &lt; or &amp; needs no escaping.
        /// </summary>
        public void SendBroadcastMessage(string strMessage,  syvelinEPriorityLevel eLevel)
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString("<message level=\"" + (int)eLevel + "\"><![CDATA[" + strMessage + "]]></message>");
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetParameterID(1010022u);
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// Passes a prebuilt frame straight to the command queue; the overloads below build one
        /// from a uid and a typed value.
        /// </summary>
        public void SendParameterValue(syvelinIEdenFrame oFrame)
        {
            m_command.AddFrameToQueue(oFrame);
        }
        
        /// <summary>
        /// bPhysical switches the scope from Set to Set_Control. The four overloads differ only in
        /// the payload setter, chosen by the static type of the value. A small integer constant
        /// such as 5 resolves to this byte overload, because byte converts implicitly to both float
        /// and UInt32.
        /// </summary>
        public void SendParameterValue(UInt32 uid, byte val, bool bPhysical=false) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUChar(val);
            oFrame.SetFrameScope((byte)(bPhysical ? syvelinEFrameScope.EFrame_Set_Control : syvelinEFrameScope.EFrame_Set));
            oFrame.SetParameterID(uid);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void SendParameterValue(UInt32 uid, float val, bool bPhysical=false) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsFloat(val);
            oFrame.SetFrameScope((byte)(bPhysical ? syvelinEFrameScope.EFrame_Set_Control : syvelinEFrameScope.EFrame_Set));
            oFrame.SetParameterID(uid);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void SendParameterValue(UInt32 uid, UInt32 val, bool bPhysical=false) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsUInt(val);
            oFrame.SetFrameScope((byte)(bPhysical ? syvelinEFrameScope.EFrame_Set_Control : syvelinEFrameScope.EFrame_Set));
            oFrame.SetParameterID(uid);
            m_command.AddFrameToQueue(oFrame);
        }
        
        public void SendParameterValue(UInt32 uid, string val, bool bPhysical=false) 
        {
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetAsString(val);
            oFrame.SetFrameScope((byte)(bPhysical ? syvelinEFrameScope.EFrame_Set_Control : syvelinEFrameScope.EFrame_Set));
            oFrame.SetParameterID(uid);
            m_command.AddFrameToQueue(oFrame);
        }
        #endregion
        #region EVENTS
        
        /// <summary>
        /// The default events only log to the console; derived classes override them. OnReady runs
        /// once both connections have reported ready and the relation frame has been queued.
        /// </summary>
        protected virtual void OnReady()
        {
            System.Console.WriteLine("[OnReady][" + System.DateTime.Now + "][" + this.ToString() + " Is Ready to work]");
        }
        
        protected virtual void OnConnection(syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            System.Console.WriteLine("[OnConnection][" + System.DateTime.Now + "][" + state + "][" + msg + "]");
        }
        
        protected virtual void OnAuthenticationResponse(syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            System.Console.WriteLine("[OnAuthenticationResponse][" + System.DateTime.Now + "][" + state + "][" + msg + "]");
        }
        
        /// <summary>
        /// Called for every monitor frame, after any download or upload handling has updated its
        /// state.
        /// </summary>
        protected virtual void OnMonitorFrame(ref syvelinEdenFrame oFrame)
        {
            System.Console.WriteLine("[OnMonitorFrame][" + System.DateTime.Now + "][" + oFrame.DumpFrameToString() + "]");
        }  
        
        /// <summary>
        /// Receives the live download state object, not a copy, so an override that keeps it should
        /// call Clone. The end branch tells success from failure by GetError alone, so an already
        /// synced database also counts as success.
        /// </summary>
        protected virtual void OnDownloadConfiguration(IDownloadConfiguration pDownload)
        {
           System.Console.WriteLine("syvelinEdenTcpClientEve::OnDownloadConfiguration [" 
           + (pDownload.IsEnd() ? "true" : "false" ) + "]["
           + pDownload.GetError() + "]["
           + pDownload.GetInfo() + "]["
           + pDownload.GetServerBytes() + "]["
           + pDownload.GetReceivedBytes() + "]["
           + pDownload.GetPercentage() + "]["
           + pDownload.GetClientFile() + "]["
           + pDownload.GetClientMd5File() + "]["
           + pDownload.GetServerMd5File() + "]");

           if(pDownload.IsEnd())
           {
              if(pDownload.GetError()==0)
              {
                 System.Console.WriteLine("Load Client configuration...\n");
              }
              else
              {
                 System.Console.WriteLine("Download Error\n");
              }
           }
        }

        /// <summary>
        /// Logs the upload state; unlike the download event, it has no end handling.
        /// </summary>
        protected virtual void OnUploadConfiguration(IUploadConfiguration pUpload)
        {
           System.Console.WriteLine("syvelinEdenTcpClientEve::OnUploadConfiguration [" 
           + (pUpload.IsEnd() ? "true" : "false" ) + "]["
           + pUpload.GetError() + "]["
           + pUpload.GetInfo() + "]["
           + pUpload.GetClientBytes() + "]["
           + pUpload.GetSentBytes() + "]["
           + pUpload.GetPercentage() + "]["
           + pUpload.GetClientFile() + "]["
           + pUpload.GetClientMd5File() + "]["
           + pUpload.GetServerMd5File() + "]");
        }
        #endregion
//Handlers
        #region HANDLERS: MONITOR socket
        private void monitor_OnReady(syvelinEdenTcpClient oClient)
        {
            // Sets the monitor bit. The relation frame and OnReady follow only if the command bit
            // is already set, so whichever connection becomes ready second triggers them.
            m_status |= 0x01;
            
            if((m_status & 0x02) == 0x02)
            {
                set_relations();
                OnReady();
            }
        }
        
        private void monitor_OnConnection(syvelinEdenTcpClient oClient, syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            // Tags the message with the connection name before raising the shared event.
            OnConnection(state, "[MONITOR][" + msg + "]");
        }
        
        private void monitor_OnAuthenticationResponse(syvelinEdenTcpClient oClient, syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            OnAuthenticationResponse(state, "[MONITOR][" + msg + "]");
        }
        
        private void monitor_OnMonitorFrame(syvelinEdenTcpClient oClient, ref syvelinEdenFrame oFrame)
        {
            bool bInterpretFrame;
            // The frame goes first to the download logic, then to the upload logic, and is always
            // passed to OnMonitorFrame afterwards, whether or not either used it.
            if(m_oDownloadConfiguration.bInProcess)
            {
               bInterpretFrame = false;
               // The update returns true when the transfer has ended, so bInProcess becomes false
               // on that frame. bInterpretFrame reports whether the frame belonged to the
               // download, and only then is the event raised. For example, a ULong response to
               // 1010006 sets the total size, keeps the download running and raises the event.
               m_oDownloadConfiguration.bInProcess = !update_download_configuration(ref oFrame, out bInterpretFrame);
               if(bInterpretFrame)
                 OnDownloadConfiguration(m_oDownloadConfiguration);
            }
            
            if(m_oUploadConfiguration.bInProcess)
            {
               bInterpretFrame = false;
               // Same pattern as the download branch, using the upload state.
               m_oUploadConfiguration.bInProcess = !update_upload_configuration(ref oFrame, out bInterpretFrame);
               if(bInterpretFrame)
                 OnUploadConfiguration(m_oUploadConfiguration);
            }
            
            OnMonitorFrame(ref oFrame);
        }
        
        #endregion

        #region HANDLERS: COMMAND socket
        private void command_OnReady(syvelinEdenTcpClient oClient)
        {
            // Sets the command bit; pairing with the monitor bit works as in monitor_OnReady.
            m_status |= 0x02;
            if((m_status & 0x01) == 0x01)
            {
                set_relations();
                OnReady();
            }
        }
        
        private void command_OnConnection(syvelinEdenTcpClient oClient, syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            // Any state other than OK or InvalidData clears the command bit. A monitor ready
            // callback that arrives while the command connection is down therefore does not raise
            // OnReady.
            if(state != syvelinEdenTcpClient.EConnectionState.OK && state != syvelinEdenTcpClient.EConnectionState.InvalidData)
            {
                m_status &= ~((UInt32)0x02);
            }
            OnConnection(state, "[COMMAND][" + msg + "]");
        }
        
        private void command_OnAuthenticationResponse(syvelinEdenTcpClient oClient, syvelinEdenTcpClient.EConnectionState state, string msg)
        {
            OnAuthenticationResponse(state, "[COMMAND][" + msg + "]");
        }
        
        private void command_OnMonitorFrame(syvelinEdenTcpClient oClient, ref syvelinEdenFrame oFrame)
        {
        }
        #endregion        
        
//Private methods
        private void set_relations()
        {
          // Sends the monitor connection's unique ID through the command connection as a Set frame
          // with an unsigned long payload; this runs each time both ready bits are found set.
          syvelinEdenFrame oFrame = new syvelinEdenFrame();
          oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
          oFrame.SetParameterID(1000003u);
          oFrame.SetAsULong(m_monitor.GetUniqueID());
          m_command.AddFrameToQueue(oFrame);
        }
        
        private bool update_upload_configuration(ref syvelinEdenFrame oFrame, out bool o_bInterpretFrame)
        {
          bool UploadEnd = true;
          o_bInterpretFrame = false;
          return UploadEnd;

        }
        
        private bool update_download_configuration(ref syvelinEdenFrame oFrame, out bool o_bInterpretFrame)
        {
          // Returns true when the download has ended. o_bInterpretFrame starts true and is cleared
          // only for parameter IDs other than the two below, so even a non-response frame with one
          // of those IDs raises the event with the state unchanged.
          bool DownloadEnd = false;
          o_bInterpretFrame = true;
          switch(oFrame.GetParameterID())
          {
            case 1010006:
              // Only Response frames for the download parameter change state; the value type of
              // the frame says which stage it carries.
              if(oFrame.GetFrameScope() == (int)syvelinEFrameScope.EFrame_Response)
              {
                m_oDownloadConfiguration.strError = "Donwload Data";
                System.IO.FileStream oFile;
                switch((syvelinEValue)oFrame.GetTypeValue())
                {
                  case syvelinEValue.BLOB:
                    // BLOB frames are data chunks: the size is added first, the payload from
                    // GetDataPtrIndex onward is appended to the file, and the ratio is updated.
                    // With 1,000,000 announced bytes and a 250,000-byte chunk, fPercentage becomes
                    // 0.25. If no size was announced, float division by zero gives infinity rather
                    // than an exception.
                    m_oDownloadConfiguration.ulReceivedBytes += oFrame.GetDataSize();
                    // Opens the file in Append mode for each chunk and closes it again, so chunks
                    // land in arrival order and no handle stays open between frames.
                    oFile = new System.IO.FileStream(m_oDownloadConfiguration.strClientDbFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    if(oFile == null)
                    {
                       m_oDownloadConfiguration.iError = 1;
                       m_oDownloadConfiguration.strError = "Can not write db in " + m_oDownloadConfiguration.strClientDbFile;
                       DownloadEnd = true;  
                       break;
                    }
                    System.IO.BinaryWriter oWriter = new System.IO.BinaryWriter(oFile);
                    oWriter.Write(oFrame.GetBufferPtr(), (int)oFrame.GetDataPtrIndex(), (int)oFrame.GetDataSize());
                    m_oDownloadConfiguration.fPercentage = (float)m_oDownloadConfiguration.ulReceivedBytes / (float)m_oDownloadConfiguration.ulServerDbBytes;
                    oWriter.Close();
                    oFile.Close();
                    break;
                  case syvelinEValue.ULong:
                    m_oDownloadConfiguration.strError = "Get Length of file to donwload";
                    // A ULong frame announces the total size. OpenWrite creates the destination
                    // file so it exists even if no chunk follows, and the percentage restarts at
                    // 0.
                    oFile = System.IO.File.OpenWrite(m_oDownloadConfiguration.strClientDbFile);
                    if(oFile == null)
                    {
                       m_oDownloadConfiguration.iError = 1;
                       m_oDownloadConfiguration.strError = "Can not write db in " + m_oDownloadConfiguration.strClientDbFile;
                       DownloadEnd = true;  
                       break;
                    }
                    oFile.Close();
                    m_oDownloadConfiguration.ulServerDbBytes = oFrame.GetAsULong();
                    m_oDownloadConfiguration.fPercentage = 0.0f;
                    break;
                  case syvelinEValue.UChar:
                    // A UChar frame ends the download whatever its value. A value outside 0 to 4
                    // ends it with the previous iError and this text.
                    m_oDownloadConfiguration.strError = "Donwload End";
                    DownloadEnd = true;  
                    switch(oFrame.GetAsUChar())
                    {
                      case 0: //everything ok
                        // On success, the downloaded file is hashed in the same lowercase hex form
                        // and compared with the server MD5. A match copies the hash into
                        // strClientMd5; a mismatch sets error 1.
                        System.Security.Cryptography.MD5 MD5file = System.Security.Cryptography.MD5.Create();
                        oFile = System.IO.File.OpenRead(m_oDownloadConfiguration.strClientDbFile);
                        string strMd5 = BitConverter.ToString(MD5file.ComputeHash(oFile)).Replace("-", "").ToLower();
                        oFile.Close();
                        if(strMd5 == m_oDownloadConfiguration.strServerMd5)
                        {
                          m_oDownloadConfiguration.strClientMd5 = m_oDownloadConfiguration.strServerMd5 = strMd5;
                        }
                        else
                        {
                           m_oDownloadConfiguration.iError = 1;
                           m_oDownloadConfiguration.strError = "Md5 do not match, you must download database again";
                        }
                        
                        break;
                      case 1: //same md5
                        m_oDownloadConfiguration.iError = 0;
                        m_oDownloadConfiguration.strError = "Database is synced, no need to update it";
                        break;
                      case 2: //No resources for file transfer.
                        m_oDownloadConfiguration.iError = 2;
                        m_oDownloadConfiguration.strError = "No resources available in the server to send configuration file";
                        break;
                      case 3:
                        m_oDownloadConfiguration.iError = 3;
                        m_oDownloadConfiguration.strError = "Error reading the server configuration file";
                        break;
                      case 4: //Eden is closing, aborting transfer
                        m_oDownloadConfiguration.iError = 4;
                        m_oDownloadConfiguration.strError = "Can not finish download because server is shutdown";
                        break;
                    }
                    break;
                }
              }
              break;
            case 1010007:
              // A response to the MD5 query stores the server's hash in lowercase, and the
              // download continues.
              if(oFrame.GetFrameScope() == (int)syvelinEFrameScope.EFrame_Response)
              {
                m_oDownloadConfiguration.strError = "Save Server MD5";
                m_oDownloadConfiguration.strServerMd5 = oFrame.GetAsString();
                m_oDownloadConfiguration.strServerMd5 = m_oDownloadConfiguration.strServerMd5.ToLower();
              }
              break;
            default:
              // Frames for any other parameter are not part of the download, so no event is raised
              // and the state is left alone.
              o_bInterpretFrame = false;  
              break;
          }
          
          return DownloadEnd;

        }

    }
}
