using System;
using System.Windows.Media.Effects;

namespace HLSLShader
{
    /// <summary>
    /// The compiled pixel shaders of this assembly, WPF resources under Shaders/. Each is loaded once
    /// and shared by every effect that uses it.
    /// </summary>
    internal static class Shaders
    {
        public static PixelShader Load(string aName)
        {
            var shader = new PixelShader { UriSource = new Uri("pack://application:,,,/HLSLShader;component/Shaders/" + aName + ".ps") };
            shader.Freeze();
            return shader;
        }
    }
}
