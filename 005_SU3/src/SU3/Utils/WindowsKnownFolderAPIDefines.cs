using System;
using System.Linq;

namespace SU3.Utils
{
    /// <summary>
    /// This enum provides the equivalent "known folders" for use in the 
    /// SHGetKnownFolderPath.
    /// </summary>
    public enum KnownFolder
    {
        /// <summary>
        /// Only the member names map to FOLDERID constants; the numeric values are just list
        /// positions. Inserting a member in the middle renumbers every member after it, so add new
        /// members at the end or map them by name.
        /// </summary>
        AccountPictures,                    //  FOLDERID_AccountPictures
        AdminTools,                         //  FOLDERID_AdminTools
        ApplicationShortcuts,               //  FOLDERID_ApplicationShortcuts
        CameraRoll,                         //  FOLDERID_CameraRoll
        CDBurning,                          //  FOLDERID_CDBurning 
        CommonAdminTools,                   //  FOLDERID_CommonAdminTools
        CommonOemLinks,                     //  FOLDERID_CommonOEMLinks
        CommonPrograms,                     //  FOLDERID_CommonPrograms
        CommonStartMenu,                    //  FOLDERID_CommonStartMenu
        CommonStartup,                      //  FOLDERID_CommonStartup
        CommonTemplates,                    //  FOLDERID_CommonTemplates
        Contacts,                           //  FOLDERID_Contacts
        Cookies,                            //  FOLDERID_Cookies
        Desktop,                            //  FOLDERID_Desktop
        DeviceMetadataStore,                //  FOLDERID_DeviceMetadataStore
        Documents,                          //  FOLDERID_Documents
        DocumentsLibrary,                   //  FOLDERID_DocumentsLibrary
        Downloads,                          //  FOLDERID_Downloads
        Favorites,                          //  FOLDERID_Favorites
        Fonts,                              //  FOLDERID_Fonts
        GameTasks,                          //  FOLDERID_GameTasks
        History,                            //  FOLDERID_History
        ImplicitAppShortcuts,               //  FOLDERID_ImplicitAppShortcuts
        InternetCache,                      //  FOLDERID_InternetCache
        Libraries,                          //  FOLDERID_Libraries
        Links,                              //  FOLDERID_Links
        LocalAppData,                       //  FOLDERID_LocalAppData
        LocalAppDataLow,                    //  FOLDERID_LocalAppDataLow
        LocalizedResourcesDir,              //  FOLDERID_LocalizedResourcesDir
        Music,                              //  FOLDERID_Music
        MusicLibrary,                       //  FOLDERID_MusicLibrary
        NetHood,                            //  FOLDERID_NetHood 
        OriginalImages,                     //  FOLDERID_OriginalImages
        PhotoAlbums,                        //  FOLDERID_PhotoAlbums
        PicturesLibrary,                    //  FOLDERID_PicturesLibrary
        Pictures,                           //  FOLDERID_Pictures
        Playlists,                          //  FOLDERID_Playlists
        PrintHood,                          //  FOLDERID_PrintHood
        Profile,                            //  FOLDERID_Profile
        ProgramData,                        //  FOLDERID_ProgramData
        ProgramFiles,                       //  FOLDERID_ProgramFiles
        ProgramFilesX64,                    //  FOLDERID_ProgramFilesX64
        ProgramFilesX86,                    //  FOLDERID_ProgramFilesX86
        ProgramFilesCommon,                 //  FOLDERID_ProgramFilesCommon
        ProgramFilesCommonX64,              //  FOLDERID_ProgramFilesCommonX64
        ProgramFilesCommonX86,              //  FOLDERID_ProgramFilesCommonX86
        Programs,                           //  FOLDERID_Programs
        Public,                             //  FOLDERID_Public
        PublicDesktop,                      //  FOLDERID_PublicDesktop
        PublicDocuments,                    //  FOLDERID_PublicDocuments
        PublicDownloads,                    //  FOLDERID_PublicDownloads
        PublicGameTasks,                    //  FOLDERID_PublicGameTasks
        PublicLibraries,                    //  FOLDERID_PublicLibraries
        PublicMusic,                        //  FOLDERID_PublicMusic
        PublicPictures,                     //  FOLDERID_PublicPictures
        PublicRingtones,                    //  FOLDERID_PublicRingtones
        PublicUserTiles,                    //  FOLDERID_PublicUserTiles
        PublicVideos,                       //  FOLDERID_PublicVideos
        QuickLaunch,                        //  FOLDERID_QuickLaunch
        Recent,                             //  FOLDERID_Recent
        RecordedTVLibrary,                  //  FOLDERID_RecordedTVLibrary
        ResourceDir,                        //  FOLDERID_ResourceDir
        Ringtones,                          //  FOLDERID_Ringtones
        RoamingAppData,                     //  FOLDERID_RoamingAppData
        RoamedTileImages,                   //  FOLDERID_RoamedTileImages
        RoamingTiles,                       //  FOLDERID_RoamingTiles
        SampleMusic,                        //  FOLDERID_SampleMusic
        SamplePictures,                     //  FOLDERID_SamplePictures
        SamplePlaylists,                    //  FOLDERID_SamplePlaylists
        SampleVideos,                       //  FOLDERID_SampleVideos
        SavedGames,                         //  FOLDERID_SavedGames
        SavedSearches,                      //  FOLDERID_SavedSearches
        Screenshots,                        //  FOLDERID_Screenshots
        SearchHistory,                      //  FOLDERID_SearchHistory
        SearchTemplates,                    //  FOLDERID_SearchTemplates
        SendTo,                             //  FOLDERID_SendTo
        SidebarDefaultParts,                //  FOLDERID_SidebarDefaultParts
        SidebarParts,                       //  FOLDERID_SidebarParts
        SkyDrive,                           //  FOLDERID_SkyDrive
        SkyDriveCameraRoll,                 //  FOLDERID_SkyDriveCameraRoll
        SkyDriveDocuments,                  //  FOLDERID_SkyDriveDocuments
        SkyDrivePictures,                   //  FOLDERID_SkyDrivePictures
        StartMenu,                          //  FOLDERID_StartMenu
        Startup,                            //  FOLDERID_Startup
        System,                             //  FOLDERID_System
        SystemX86,                          //  FOLDERID_SystemX86
        Templates,                          //  FOLDERID_Templates
        UserPinned,                         //  FOLDERID_UserPinned
        UserProfiles,                       //  FOLDERID_UserProfiles
        UserProgramFiles,                   //  FOLDERID_UserProgramFiles
        UserProgramFilesCommon,             //  FOLDERID_UserProgramFilesCommon
        Videos,                             //  FOLDERID_Videos
        VideosLibrary,                      //  FOLDERID_VideosLibrary
        Windows,                            //  FOLDERID_Windows
    }

    /// <summary>
    /// Values are explicit from 0 to 4 and may be persisted or compared as numbers; keep them
    /// fixed.
    /// </summary>
    public enum VerifyResult
    {
        NOT_INSTALLED = 0,
        NOT_SUPPORTED = 1,
        CURRENT_VERSION_INSTALLED = 2,
        LOWER_VERSION_INSTALLED = 3,
        UPPER_VERSION_INSTALLED = 4
    }

    /// <summary>
    /// Flags are combined with bitwise OR to choose which registry changes raise a notification,
    /// for example Key | Value is 0x0005.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter {

        /// <summary>
        /// Notify the caller if a subkey is added or deleted.
        /// </summary>
        Key = 0x0001,

        /// <summary>
        /// Notify the caller of changes to the attributes of the key, such as the security descriptor information.
        /// </summary>
        Attribute = 0x0002,

        /// <summary>
        /// Notify the caller of changes to a value of the key. This can include adding or deleting a value, or changing an existing value.
        /// </summary>
        Value = 0x0004,

        /// <summary>
        /// Notify the caller of changes to the security descriptor of the key.
        /// </summary>
        Security = 0x0008,
    }

    /// <summary>
    /// WINTRUST_DATA dwUnionChoice enumeration constants define how the union value of WINTRUST_DATA is used.
    /// </summary>
    internal enum WinTrustDataChoice : uint
    {
        /// <summary>
        /// Selects which union member of WINTRUST_DATA is filled, so it has to match the structure
        /// passed in.
        /// </summary>
        File = 1,       // pFile
        Catalog = 2,  // pCatalog
        Blob = 3,  // pBlob
        Signer = 4,  // pSgnr
        Certificate = 5  // pCert
    }

    [Flags]
    internal enum WinTrustDataProvFlags : uint
    {
        /// <summary>
        /// Values follow the Windows WTD_* provider flags bit for bit and are combined with bitwise
        /// OR.
        /// </summary>
        UseIe4TrustFlag = 0x00000001,
        NoIe4ChainFlag = 0x00000002,
        NoPolicyUsageFlag = 0x00000004,

        /// <summary>
        /// The revocation flags pick how much of the chain is checked for revocation, normally one
        /// at a time.
        /// </summary>
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RevocationCheckChainExcludeRoot = 0x00000080,

        SaferFlag = 0x00000100,  // Used by software restriction policies. Should not be used.         

        HashOnlyFlag = 0x00000200,
        UseDefaultOsverCheck = 0x00000400,
        LifetimeSigningFlag = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000,  // affects CRL retrieval and AIA retrieval
        DisableMD2andMD4 = 0x00002000,		 // Win7 SP1+: Disallows use of MD2 or MD4 in the chain except for the root 
    }

    /// <summary>
    /// WINTRUST_DATA dwStateAction enumeration constants define how the hWVTStateData member is used.
    /// </summary>
    internal enum WinTrustDataStateAction : uint
    {
        /// <summary>
        /// Verify keeps state data that a later call with Close must release; the values must match
        /// the native constants.
        /// </summary>
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    /// <summary>
    /// WINTRUST_DATA dwUIChoice enumeration constants define whether the trust provider user interface is displayed.
    /// </summary>
    internal enum WinTrustDataUIChoice : uint
    {
        /// <summary>
        /// None (2) suppresses every trust UI, which a background update needs.
        /// </summary>
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    /// <summary>
    /// WINTRUST_DATA dwUIContext enumeration constants define whether a certificate error is shown.
    /// </summary>
    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1
    }

    /// <summary>
    /// WINTRUST_DATA dwRevocationChecks enumeration constants define what is checked for revocation.
    /// </summary>
    internal enum WinTrustDataRevocationChecks : uint
    {
        /// <summary>
        /// Only these two values are defined for the revocation field.
        /// </summary>
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    /// <summary>
    /// Possible return values from WinVerifyTrust.
    /// </summary>
    internal enum WinVerifyTrustResult : uint  // returns HRESULT
    {
        /// <summary>
        /// Trusted
        /// </summary>
        Success = 0,

        /// <summary>
        /// Unknown trust provider.
        /// </summary>
        ProviderUnknown = 0x800B0001,

        /// <summary>
        /// The trust provider does not support the specified action.
        /// </summary>
        ActionUnknown = 0x800B0002,

        /// <summary>
        /// The trust provider does not support the form specified for the subject.
        /// </summary>
        SubjectFormUnknown = 0x800B0003,

        /// <summary>
        /// The subject is not trusted for the specified action.
        /// </summary>
        SubjectNotTrusted = 0x800B0004,

        /// <summary>
        /// No signature was present in the subject.
        /// </summary>
        FileNotSigned = 0x800B0100,

        /// <summary>
        /// The signer's certificate is in the Untrusted Publishers store.
        /// </summary>
        SubjectExplicitlyDistrusted = 0x800B0111,

        /// <summary>
        /// The digital signature of the object did not verify.
        /// </summary>
        SignatureOrFileCorrupt = 0x80096010,

        /// <summary>
        /// The members below are HRESULTs returned by WinVerifyTrust; only Success (0) means the
        /// file is trusted, so treat any other value as a failure.
        /// </summary>
        SubjectCertExpired = 0x800B0101,

        SubjectCertificateRevoked = 0x800B010C,

        UntrustedRoot = 0x800B0109
    }
}
