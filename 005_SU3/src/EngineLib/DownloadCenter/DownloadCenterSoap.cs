using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace EngineLib.DownloadCenter
{
	[GeneratedCode("System.ServiceModel", "4.0.0.0")]
	[ServiceContractAttribute(Namespace = "http://download-service.example/", ConfigurationName = "DownloadCenter.DownloadCenterSoap")]
	public interface DownloadCenterSoap
	{
		[OperationContractAttribute(Action = "http://download-service.example/GetVersion", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		string GetVersion();

        [OperationContractAttribute(Action = "http://download-service.example/GetVersion", ReplyAction = "*")]
        Task<string> GetVersionAsync();

        [OperationContractAttribute(Action = "http://download-service.example/GetDownloadCenterURL", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		string GetDownloadCenterURL(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetDownloadCenterURL", ReplyAction = "*")]
        Task<string> GetDownloadCenterURLAsync(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetDownloadCategory", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		DownCenterCategory GetDownloadCategory(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetDownloadCategory", ReplyAction = "*")]
		Task<DownCenterCategory> GetDownloadCategoryAsync(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelListByCateRegion", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		ModelList GetModelListByCateRegion(string category, string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelListByCateRegion", ReplyAction = "*")]
		Task<ModelList> GetModelListByCateRegionAsync(string category, string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelListBykeyword", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		ModelList GetModelListBykeyword(string keyword, string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelListBykeyword", ReplyAction = "*")]
		Task<ModelList> GetModelListBykeywordAsync(string keyword, string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetBestModelList", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		ModelList GetBestModelList(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetBestModelList", ReplyAction = "*")]
		Task<ModelList> GetBestModelListAsync(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetNewModelList", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		ModelList GetNewModelList(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetNewModelList", ReplyAction = "*")]
		Task<ModelList> GetNewModelListAsync(string region);

		[OperationContractAttribute(Action = "http://download-service.example/GetRegionList", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		RegionList GetRegionList(string cate);

		[OperationContractAttribute(Action = "http://download-service.example/GetRegionList", ReplyAction = "*")]
		Task<RegionList> GetRegionListAsync(string cate);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelCode", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		ModelCode GetModelCode(string derivedModel);

		[OperationContractAttribute(Action = "http://download-service.example/GetModelCode", ReplyAction = "*")]
		Task<ModelCode> GetModelCodeAsync(string derivedModel);

		[OperationContractAttribute(Action = "http://download-service.example/SetDownloaded", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		string SetDownloaded(string cate, string region, string model, string os, string modelCode);

		[OperationContractAttribute(Action = "http://download-service.example/SetDownloaded", ReplyAction = "*")]
		Task<string> SetDownloadedAsync(string cate, string region, string model, string os, string modelCode);

		[OperationContractAttribute(Action = "http://download-service.example/GetSupportedOSList", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		OSList GetSupportedOSList(string modelName);

		[OperationContractAttribute(Action = "http://download-service.example/GetSupportedOSList", ReplyAction = "*")]
		Task<OSList> GetSupportedOSListAsync(string modelName);

		[OperationContractAttribute(Action = "http://download-service.example/GetWin8UpgradeSupported", ReplyAction = "*")]
		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[ServiceKnownTypeAttribute(typeof(ORCASvcMsgParam))]
		string GetWin8UpgradeSupported();

		[OperationContractAttribute(Action = "http://download-service.example/GetWin8UpgradeSupported", ReplyAction = "*")]
		Task<string> GetWin8UpgradeSupportedAsync();
	}
}
