namespace EngineLib.BIOSUpdate
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContract(Namespace = "http://sbuservice.example/", ConfigurationName = "BIOSUpdate.BUWebServiceProcSoap")]
    public interface BUWebServiceProcSoap
    {
        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/GetContentsJson", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormat(SupportFaults = true)]
        void GetContentsJson(string platformID, string PartNumber);

        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/GetContentsJson", ReplyAction = "*")]
        System.Threading.Tasks.Task GetContentsJsonAsync(string platformID, string PartNumber);

        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/GetContents", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormat(SupportFaults = true)]
        Content GetContents(string platformID, string PartNumber);

        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/GetContents", ReplyAction = "*")]
        System.Threading.Tasks.Task<Content> GetContentsAsync(string platformID, string PartNumber);

        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/SetBUCounts", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormat(SupportFaults = true)]
        Content SetBUCounts(int ItemNo);

        [System.ServiceModel.OperationContract(Action = "http://sbuservice.example/SetBUCounts", ReplyAction = "*")]
        System.Threading.Tasks.Task<Content> SetBUCountsAsync(int ItemNo);
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3761.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://sbuservice.example/")]
    public class Content : System.ComponentModel.INotifyPropertyChanged
    {
        private string idField;
        private string nameField;
        private string descriptionField;
        private string versionField;
        private int importanceField;
        private int msgTypeField;
        private int autoInstallField;
        private int exclusiveInstallField;
        private string filePathNameField;
        private uint fileSizeField;
        private string detection1TypeField;
        private string detection1Arg1Field;
        private string detection1Arg2Field;
        private string detection1Arg3Field;
        private string detection1Arg4Field;
        private string detection1Arg5Field;
        private string detection2TypeField;
        private string detection2Arg1Field;
        private string detection2Arg2Field;
        private string detection2Arg3Field;
        private string detection2Arg4Field;
        private string detection2Arg5Field;
        private string fromProductDateField;
        private string toProductDateField;
        private string cISCodeField;
        private string verifyAttributeField;
        private string bulletineDateField;
        private int downloadedField;
        private UpdateCmd[] cmdField;
        private string[] excludeUpdateIDField;
        private string cmsPathField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public string ID
        {
            get { return this.idField; }
            set
            {
                this.idField = value;
                this.RaisePropertyChanged("ID");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string Name
        {
            get { return this.nameField; }
            set
            {
                this.nameField = value;
                this.RaisePropertyChanged("Name");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 2)]
        public string Description
        {
            get { return this.descriptionField; }
            set
            {
                this.descriptionField = value;
                this.RaisePropertyChanged("Description");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 3)]
        public string Version
        {
            get { return this.versionField; }
            set
            {
                this.versionField = value;
                this.RaisePropertyChanged("Version");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 4)]
        public int Importance
        {
            get { return this.importanceField; }
            set
            {
                this.importanceField = value;
                this.RaisePropertyChanged("Importance");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 5)]
        public int MsgType
        {
            get { return this.msgTypeField; }
            set
            {
                this.msgTypeField = value;
                this.RaisePropertyChanged("MsgType");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 6)]
        public int AutoInstall
        {
            get { return this.autoInstallField; }
            set
            {
                this.autoInstallField = value;
                this.RaisePropertyChanged("AutoInstall");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 7)]
        public int ExclusiveInstall
        {
            get { return this.exclusiveInstallField; }
            set
            {
                this.exclusiveInstallField = value;
                this.RaisePropertyChanged("ExclusiveInstall");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 8)]
        public string FilePathName
        {
            get { return this.filePathNameField; }
            set
            {
                this.filePathNameField = value;
                this.RaisePropertyChanged("FilePathName");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 9)]
        public uint FileSize
        {
            get { return this.fileSizeField; }
            set
            {
                this.fileSizeField = value;
                this.RaisePropertyChanged("FileSize");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 10)]
        public string Detection1Type
        {
            get { return this.detection1TypeField; }
            set
            {
                this.detection1TypeField = value;
                this.RaisePropertyChanged("Detection1Type");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 11)]
        public string Detection1Arg1
        {
            get { return this.detection1Arg1Field; }
            set
            {
                this.detection1Arg1Field = value;
                this.RaisePropertyChanged("Detection1Arg1");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 12)]
        public string Detection1Arg2
        {
            get { return this.detection1Arg2Field; }
            set
            {
                this.detection1Arg2Field = value;
                this.RaisePropertyChanged("Detection1Arg2");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 13)]
        public string Detection1Arg3
        {
            get { return this.detection1Arg3Field; }
            set
            {
                this.detection1Arg3Field = value;
                this.RaisePropertyChanged("Detection1Arg3");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 14)]
        public string Detection1Arg4
        {
            get { return this.detection1Arg4Field; }
            set
            {
                this.detection1Arg4Field = value;
                this.RaisePropertyChanged("Detection1Arg4");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 15)]
        public string Detection1Arg5
        {
            get { return this.detection1Arg5Field; }
            set
            {
                this.detection1Arg5Field = value;
                this.RaisePropertyChanged("Detection1Arg5");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 16)]
        public string Detection2Type
        {
            get { return this.detection2TypeField; }
            set
            {
                this.detection2TypeField = value;
                this.RaisePropertyChanged("Detection2Type");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 17)]
        public string Detection2Arg1
        {
            get { return this.detection2Arg1Field; }
            set
            {
                this.detection2Arg1Field = value;
                this.RaisePropertyChanged("Detection2Arg1");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 18)]
        public string Detection2Arg2
        {
            get { return this.detection2Arg2Field; }
            set
            {
                this.detection2Arg2Field = value;
                this.RaisePropertyChanged("Detection2Arg2");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 19)]
        public string Detection2Arg3
        {
            get { return this.detection2Arg3Field; }
            set
            {
                this.detection2Arg3Field = value;
                this.RaisePropertyChanged("Detection2Arg3");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 20)]
        public string Detection2Arg4
        {
            get { return this.detection2Arg4Field; }
            set
            {
                this.detection2Arg4Field = value;
                this.RaisePropertyChanged("Detection2Arg4");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 21)]
        public string Detection2Arg5
        {
            get { return this.detection2Arg5Field; }
            set
            {
                this.detection2Arg5Field = value;
                this.RaisePropertyChanged("Detection2Arg5");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 22)]
        public string FromProductDate
        {
            get { return this.fromProductDateField; }
            set
            {
                this.fromProductDateField = value;
                this.RaisePropertyChanged("FromProductDate");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 23)]
        public string ToProductDate
        {
            get { return this.toProductDateField; }
            set
            {
                this.toProductDateField = value;
                this.RaisePropertyChanged("ToProductDate");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 24)]
        public string CISCode
        {
            get { return this.cISCodeField; }
            set
            {
                this.cISCodeField = value;
                this.RaisePropertyChanged("CISCode");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 25)]
        public string VerifyAttribute
        {
            get { return this.verifyAttributeField; }
            set
            {
                this.verifyAttributeField = value;
                this.RaisePropertyChanged("VerifyAttribute");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 26)]
        public string BulletineDate
        {
            get { return this.bulletineDateField; }
            set
            {
                this.bulletineDateField = value;
                this.RaisePropertyChanged("BulletineDate");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 27)]
        public int Downloaded
        {
            get { return this.downloadedField; }
            set
            {
                this.downloadedField = value;
                this.RaisePropertyChanged("Downloaded");
            }
        }

        [System.Xml.Serialization.XmlArray(Order = 28)]
        [System.Xml.Serialization.XmlArrayItem(IsNullable = false)]
        public UpdateCmd[] Cmd
        {
            get { return this.cmdField; }
            set
            {
                this.cmdField = value;
                this.RaisePropertyChanged("Cmd");
            }
        }

        [System.Xml.Serialization.XmlArray(Order = 29)]
        public string[] ExcludeUpdateID
        {
            get { return this.excludeUpdateIDField; }
            set
            {
                this.excludeUpdateIDField = value;
                this.RaisePropertyChanged("ExcludeUpdateID");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 30)]
        public string CmsPath
        {
            get { return this.cmsPathField; }
            set
            {
                this.cmsPathField = value;
                this.RaisePropertyChanged("CmsPath");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3761.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://sbuservice.example/")]
    public class UpdateCmd : System.ComponentModel.INotifyPropertyChanged
    {
        private string cmdTypeField;
        private string cmdArg1Field;
        private string cmdArg2Field;
        private string cmdArg3Field;
        private string cmdArg4Field;
        private string cmdArg5Field;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public string CmdType
        {
            get { return this.cmdTypeField; }
            set
            {
                this.cmdTypeField = value;
                this.RaisePropertyChanged("CmdType");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string CmdArg1
        {
            get { return this.cmdArg1Field; }
            set
            {
                this.cmdArg1Field = value;
                this.RaisePropertyChanged("CmdArg1");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 2)]
        public string CmdArg2
        {
            get { return this.cmdArg2Field; }
            set
            {
                this.cmdArg2Field = value;
                this.RaisePropertyChanged("CmdArg2");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 3)]
        public string CmdArg3
        {
            get { return this.cmdArg3Field; }
            set
            {
                this.cmdArg3Field = value;
                this.RaisePropertyChanged("CmdArg3");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 4)]
        public string CmdArg4
        {
            get { return this.cmdArg4Field; }
            set
            {
                this.cmdArg4Field = value;
                this.RaisePropertyChanged("CmdArg4");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 5)]
        public string CmdArg5
        {
            get { return this.cmdArg5Field; }
            set
            {
                this.cmdArg5Field = value;
                this.RaisePropertyChanged("CmdArg5");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class BUWebServiceProcSoapClient : System.ServiceModel.ClientBase<BUWebServiceProcSoap>, BUWebServiceProcSoap
    {
        public BUWebServiceProcSoapClient()
        {
        }

        public BUWebServiceProcSoapClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public BUWebServiceProcSoapClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public BUWebServiceProcSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public BUWebServiceProcSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public void GetContentsJson(string platformID, string PartNumber)
        {
            base.Channel.GetContentsJson(platformID, PartNumber);
        }

        public System.Threading.Tasks.Task GetContentsJsonAsync(string platformID, string PartNumber)
        {
            return base.Channel.GetContentsJsonAsync(platformID, PartNumber);
        }

        public Content GetContents(string platformID, string PartNumber)
        {
            return base.Channel.GetContents(platformID, PartNumber);
        }

        public System.Threading.Tasks.Task<Content> GetContentsAsync(string platformID, string PartNumber)
        {
            return base.Channel.GetContentsAsync(platformID, PartNumber);
        }

        public Content SetBUCounts(int ItemNo)
        {
            return base.Channel.SetBUCounts(ItemNo);
        }

        public System.Threading.Tasks.Task<Content> SetBUCountsAsync(int ItemNo)
        {
            return base.Channel.SetBUCountsAsync(ItemNo);
        }
    }
}
