namespace MIVOVEX.DllDelphiCall
{
    /// <summary>
    /// 集成 dll code200，200.
    /// 其他情况异常
    /// </summary>

    
    public class ResultModel
    {
        /// <summary>
        /// 200 means success. Any other code carries the reason in Msg.
        /// </summary>
        public int Code { set; get; }

        public string Msg { set; get; }

        /// <summary>
        /// The shape of Data differs per endpoint.
        /// </summary>
        public object Data { set; get; }
    }
   
}
