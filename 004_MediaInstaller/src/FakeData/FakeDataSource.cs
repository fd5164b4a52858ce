/*
 * Holds a lazily created single FakeDataSource behind a private constructor; the class has no
 * other data or members.
 */
using MediaInstaller.Model;
using SU3;

namespace MediaInstaller.FakeData
{
    public class FakeDataSource
    {
        public static FakeDataSource Instance
        {
            get
            {
                return _instance ?? (_instance = new FakeDataSource());
            }
        }
        static FakeDataSource _instance = null;

        private FakeDataSource()
        {

        }
    }
}
