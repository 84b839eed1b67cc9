namespace HLSLShader
{
    /// <summary>
    /// A view that draws its images through the GPU shader effects of this assembly (TubeScan's
    /// strobe window). No member of it is called through the interface, so it declares none.
    /// </summary>
    public interface IGPUShader
    {
    }
}
