using System.Net.Http;

namespace MIVOVEX.DllDelphiCall
{
    public class AlyOssFileHander
    {
        public AlyOssFileHander()
        {
        }
    }
}
