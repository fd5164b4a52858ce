namespace EngineLib.DownloadCenter
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class DownCenterCategory : ORCASvcMsgParam
    {
        private ResultInfo resultInfoField;
        private string[] categoryField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public ResultInfo ResultInfo
        {
            get { return this.resultInfoField; }
            set
            {
                this.resultInfoField = value;
                this.RaisePropertyChanged("ResultInfo");
            }
        }

        [System.Xml.Serialization.XmlElement("Category", Order = 1)]
        public string[] Category
        {
            get { return this.categoryField; }
            set
            {
                this.categoryField = value;
                this.RaisePropertyChanged("Category");
            }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class ResultInfo : ORCASvcMsgParam
    {
        private int resultCodeField;
        private string resultDescField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public int ResultCode
        {
            get { return this.resultCodeField; }
            set
            {
                this.resultCodeField = value;
                this.RaisePropertyChanged("ResultCode");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string ResultDesc
        {
            get { return this.resultDescField; }
            set
            {
                this.resultDescField = value;
                this.RaisePropertyChanged("ResultDesc");
            }
        }
    }

    [System.Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(OSList))]
    [System.Xml.Serialization.XmlInclude(typeof(ModelCode))]
    [System.Xml.Serialization.XmlInclude(typeof(RegionList))]
    [System.Xml.Serialization.XmlInclude(typeof(ModelList))]
    [System.Xml.Serialization.XmlInclude(typeof(ResultInfo))]
    [System.Xml.Serialization.XmlInclude(typeof(DownCenterCategory))]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class ORCASvcMsgParam : System.ComponentModel.INotifyPropertyChanged
    {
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
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class OSList : ORCASvcMsgParam
    {
        private ResultInfo resultInfoField;
        private string[] osField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public ResultInfo ResultInfo
        {
            get { return this.resultInfoField; }
            set
            {
                this.resultInfoField = value;
                this.RaisePropertyChanged("ResultInfo");
            }
        }

        [System.Xml.Serialization.XmlElement("OS", Order = 1)]
        public string[] OS
        {
            get { return this.osField; }
            set
            {
                this.osField = value;
                this.RaisePropertyChanged("OS");
            }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class ModelCode : ORCASvcMsgParam
    {
        private ResultInfo resultInfoField;
        private string modelCode1Field;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public ResultInfo ResultInfo
        {
            get { return this.resultInfoField; }
            set
            {
                this.resultInfoField = value;
                this.RaisePropertyChanged("ResultInfo");
            }
        }

        [System.Xml.Serialization.XmlElement("ModelCode", Order = 1)]
        public string ModelCode1
        {
            get { return this.modelCode1Field; }
            set
            {
                this.modelCode1Field = value;
                this.RaisePropertyChanged("ModelCode1");
            }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class RegionList : ORCASvcMsgParam
    {
        private ResultInfo resultInfoField;
        private string[] regionField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public ResultInfo ResultInfo
        {
            get { return this.resultInfoField; }
            set
            {
                this.resultInfoField = value;
                this.RaisePropertyChanged("ResultInfo");
            }
        }

        [System.Xml.Serialization.XmlElement("Region", Order = 1)]
        public string[] Region
        {
            get { return this.regionField; }
            set
            {
                this.regionField = value;
                this.RaisePropertyChanged("Region");
            }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(Namespace = "http://orcaservice.example/")]
    public class ModelList : ORCASvcMsgParam
    {
        private ResultInfo resultInfoField;
        private string categoryField;
        private string regionField;
        private string keywordField;
        private string[] derivedModelField;

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public ResultInfo ResultInfo
        {
            get { return this.resultInfoField; }
            set
            {
                this.resultInfoField = value;
                this.RaisePropertyChanged("ResultInfo");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string Category
        {
            get { return this.categoryField; }
            set
            {
                this.categoryField = value;
                this.RaisePropertyChanged("Category");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 2)]
        public string Region
        {
            get { return this.regionField; }
            set
            {
                this.regionField = value;
                this.RaisePropertyChanged("Region");
            }
        }

        [System.Xml.Serialization.XmlElement(Order = 3)]
        public string Keyword
        {
            get { return this.keywordField; }
            set
            {
                this.keywordField = value;
                this.RaisePropertyChanged("Keyword");
            }
        }

        [System.Xml.Serialization.XmlElement("DerivedModel", Order = 4)]
        public string[] DerivedModel
        {
            get { return this.derivedModelField; }
            set
            {
                this.derivedModelField = value;
                this.RaisePropertyChanged("DerivedModel");
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class DownloadCenterSoapClient : System.ServiceModel.ClientBase<DownloadCenterSoap>, DownloadCenterSoap
    {
        public DownloadCenterSoapClient()
        {
        }

        public DownloadCenterSoapClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public DownloadCenterSoapClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public DownloadCenterSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public DownloadCenterSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public string GetVersion()
        {
            return base.Channel.GetVersion();
        }

        public System.Threading.Tasks.Task<string> GetVersionAsync()
        {
            return base.Channel.GetVersionAsync();
        }

        public string GetDownloadCenterURL(string region)
        {
            return base.Channel.GetDownloadCenterURL(region);
        }

        public System.Threading.Tasks.Task<string> GetDownloadCenterURLAsync(string region)
        {
            return base.Channel.GetDownloadCenterURLAsync(region);
        }

        public DownCenterCategory GetDownloadCategory(string region)
        {
            return base.Channel.GetDownloadCategory(region);
        }

        public System.Threading.Tasks.Task<DownCenterCategory> GetDownloadCategoryAsync(string region)
        {
            return base.Channel.GetDownloadCategoryAsync(region);
        }

        public ModelList GetModelListByCateRegion(string category, string region)
        {
            return base.Channel.GetModelListByCateRegion(category, region);
        }

        public System.Threading.Tasks.Task<ModelList> GetModelListByCateRegionAsync(string category, string region)
        {
            return base.Channel.GetModelListByCateRegionAsync(category, region);
        }

        public ModelList GetModelListBykeyword(string keyword, string region)
        {
            return base.Channel.GetModelListBykeyword(keyword, region);
        }

        public System.Threading.Tasks.Task<ModelList> GetModelListBykeywordAsync(string keyword, string region)
        {
            return base.Channel.GetModelListBykeywordAsync(keyword, region);
        }

        public ModelList GetBestModelList(string region)
        {
            return base.Channel.GetBestModelList(region);
        }

        public System.Threading.Tasks.Task<ModelList> GetBestModelListAsync(string region)
        {
            return base.Channel.GetBestModelListAsync(region);
        }

        public ModelList GetNewModelList(string region)
        {
            return base.Channel.GetNewModelList(region);
        }

        public System.Threading.Tasks.Task<ModelList> GetNewModelListAsync(string region)
        {
            return base.Channel.GetNewModelListAsync(region);
        }

        public RegionList GetRegionList(string cate)
        {
            return base.Channel.GetRegionList(cate);
        }

        public System.Threading.Tasks.Task<RegionList> GetRegionListAsync(string cate)
        {
            return base.Channel.GetRegionListAsync(cate);
        }

        public ModelCode GetModelCode(string derivedModel)
        {
            return base.Channel.GetModelCode(derivedModel);
        }

        public System.Threading.Tasks.Task<ModelCode> GetModelCodeAsync(string derivedModel)
        {
            return base.Channel.GetModelCodeAsync(derivedModel);
        }

        public string SetDownloaded(string cate, string region, string model, string os, string modelCode)
        {
            return base.Channel.SetDownloaded(cate, region, model, os, modelCode);
        }

        public System.Threading.Tasks.Task<string> SetDownloadedAsync(string cate, string region, string model, string os, string modelCode)
        {
            return base.Channel.SetDownloadedAsync(cate, region, model, os, modelCode);
        }

        public OSList GetSupportedOSList(string modelName)
        {
            return base.Channel.GetSupportedOSList(modelName);
        }

        public System.Threading.Tasks.Task<OSList> GetSupportedOSListAsync(string modelName)
        {
            return base.Channel.GetSupportedOSListAsync(modelName);
        }

        public string GetWin8UpgradeSupported()
        {
            return base.Channel.GetWin8UpgradeSupported();
        }

        public System.Threading.Tasks.Task<string> GetWin8UpgradeSupportedAsync()
        {
            return base.Channel.GetWin8UpgradeSupportedAsync();
        }
    }
}
