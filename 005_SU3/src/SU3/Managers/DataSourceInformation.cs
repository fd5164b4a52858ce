/*
 * Holds one data source's type, revision string, cached-data flag and list of XML entries; the
 * constructor sets all four, and each stays publicly writable afterward.
 */
using System.Collections.Generic;
using SU3.Information;

namespace SU3.Managers
{
    //DataSource 구분을 위한 구조체
    public class DataSourceInformation
    {
        public DataSourceType dataSourceType { get; set; }

        public bool cachedData { get; set; }
        
        public string dataSourceRev { get; set; }

        public List<XMLInfo> xmlPath;
        
        public DataSourceInformation(DataSourceType type, string rev, bool cachedData, List<XMLInfo> xmlPath)
        {
            this.dataSourceType = type;
            this.dataSourceRev = rev;
            this.xmlPath = xmlPath;
            this.cachedData = cachedData;
        }
    }
}
