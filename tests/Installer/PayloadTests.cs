using System;
using System.Collections.Generic;
using MediaInstaller.Model;
using SU3;
using SU3.CommonInterface;
using SU3.Information;
using Xunit;

namespace QuavilorUpdate3.Tests.Installer
{
    public class PayloadTests
    {
        /// <summary>
        /// The main page tells a reply's payload by trying one shape, then another; a value the
        /// page sends as text must reach the engine's reader whole.
        /// </summary>
        [Fact]
        public void PayloadsAreToldApartByTheirShape()
        {
            string list = JsonConverter<List<DriverDisplayName>>.Instance.Serialize(new List<DriverDisplayName> { new DriverDisplayName { CIS = "AAAAAAAAAAA", REV = "01" } });
            string single = JsonConverter<DownloadSWRespParam>.Instance.Serialize(new DownloadSWRespParam { Id = Guid.NewGuid() });
            string error = JsonConverter<ErrorMessageType>.Instance.Serialize(ErrorMessageType.System_LowBattery);

            Assert.Equal("AAAAAAAAAAA01", JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(list)[0].CISCode);
            Assert.Null(JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(single));
            Assert.Null(JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(error));
            Assert.NotNull(JsonConverter<DownloadSWRespParam>.Instance.Deserialize(single));
            Assert.Equal(ErrorMessageType.System_LowBattery, JsonConverter<ErrorMessageType>.Instance.Deserialize(error));
            Assert.Null(JsonConverter<string>.Instance.Deserialize(null));
            Assert.Null(JsonConverter<string>.Instance.Deserialize("raw text"));
            Assert.Equal("SN 12\"34", JsonConverter<string>.Instance.Deserialize(JsonConverter<string>.Instance.Serialize("SN 12\"34")));
        }

        /// <summary>
        /// A row's thumbnail named by file becomes an image-server address; the download row made
        /// from it, and a secure address given as it is, keep their address.
        /// </summary>
        [Fact]
        public void DownloadRowKeepsTheInstallRowsThumbnail()
        {
            var row = new DriverItemModel { Thumbnail = "a.png" };
            Assert.EndsWith("filedownloader.aspx?type=IMG&filename=a.png", row.Thumbnail);
            Assert.Equal(row.Thumbnail, row.GetClone(WorkingType.Download).Thumbnail);
            Assert.Equal("https://images.example/b.png", new DriverItemModel { Thumbnail = "https://images.example/b.png" }.Thumbnail);
        }
    }
}
