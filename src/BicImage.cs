namespace MIVOVEX.DllDelphiCall
{
    /// <summary>
    /// ImagePath holds a local path on input and the uploaded URL after UpLoadeFile.
    /// </summary>
    public  class BicImage
    {
        /// <summary>
        /// 图编号
        /// </summary>
        public string ImageNo { set; get; }

        /// <summary>
        /// 图片本地路径
        /// </summary>
        public string ImagePath { set; get; }
    }
}
