/*
 * Carries the OSS upload settings; each property matches the like-named parameter of
 * OssHandle.UpLoadFiles.
 */
namespace MIVOVEX.CSFileYu
{
    /// <summary>
    /// 上传文件配置(OSS)
    /// </summary>
    public class FileConfigeModel
    {
        public string ServicePath { set; get; }

        public string BucketName { set; get; }

        public string EndPoint { set; get; }

        public string AccessKeyId { set; get; }

        public string AccessKeySecret { set; get; }

        public string SecurityToken { set; get; }
    }
}
