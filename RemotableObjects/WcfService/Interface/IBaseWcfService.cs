namespace RemotableObjects.WcfService.Interface
{
    /// <summary>
    /// Common to every hosted service: the server hands the parameters it was made with to the service instance.
    /// </summary>
    public interface IBaseWcfService
    {
        void SetupParameters(object[] parms);
    }
}
