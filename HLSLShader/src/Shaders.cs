using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;

namespace HLSLShader
{
    /// <summary>
    /// The pixel shaders of this assembly: their HLSL sources (Shaders/&lt;effect&gt;.hlsl, embedded)
    /// are compiled on first use by the HLSL compiler that Windows provides (d3dcompiler_47.dll,
    /// ps_3_0, entry point main). Each is loaded once and shared by every effect that uses it.
    /// </summary>
    internal static class Shaders
    {
        private const string EntryPoint = "main";
        private const string Target = "ps_3_0";

        public static PixelShader Load(string aName)
        {
            byte[] source;
            using (Stream stream = typeof(Shaders).Assembly.GetManifestResourceStream(aName + ".hlsl"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                source = memory.ToArray();
            }
            var shader = new PixelShader();
            shader.SetStreamSource(new MemoryStream(Compile(source, aName)));
            shader.Freeze();
            return shader;
        }

        /// <summary>
        /// The shader bytecode of the HLSL source; a compile error throws with the compiler's message.
        /// </summary>
        private static byte[] Compile(byte[] aSource, string aName)
        {
            int result = D3DCompile(aSource, (UIntPtr)aSource.Length, aName, IntPtr.Zero, IntPtr.Zero, EntryPoint, Target, 0, 0, out ID3DBlob code, out ID3DBlob errors);
            try
            {
                if (result < 0)
                    throw new InvalidOperationException(string.Format("The pixel shader {0} does not compile (0x{1:X8}): {2}", aName, result,
                        errors == null ? "" : Marshal.PtrToStringAnsi(errors.GetBufferPointer())));
                var bytecode = new byte[(int)code.GetBufferSize()];
                Marshal.Copy(code.GetBufferPointer(), bytecode, 0, bytecode.Length);
                return bytecode;
            }
            finally
            {
                if (code != null)
                    Marshal.ReleaseComObject(code);
                if (errors != null)
                    Marshal.ReleaseComObject(errors);
            }
        }

        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int D3DCompile(byte[] pSrcData, UIntPtr SrcDataSize, string pSourceName, IntPtr pDefines, IntPtr pInclude,
            string pEntrypoint, string pTarget, uint Flags1, uint Flags2, out ID3DBlob ppCode, out ID3DBlob ppErrorMsgs);

        /// <summary>
        /// The compiler's buffer of code or messages.
        /// </summary>
        [ComImport, Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ID3DBlob
        {
            [PreserveSig]
            IntPtr GetBufferPointer();

            [PreserveSig]
            UIntPtr GetBufferSize();
        }
    }
}
