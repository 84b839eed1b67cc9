using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace HLSLShader
{
    /// <summary>
    /// Sharpens the element's image on the GPU (pixel shader Shaders/nqSharpenShaderEffect.hlsl):
    /// against the neighbours up to Width pixels away, with the strength Amount; the element is
    /// TextureSize2D pixels large. Shader registers: s0 the input, c0 TextureSize2D, c1 Width,
    /// c2 Amount.
    /// </summary>
    public class nqSharpenShaderEffect : ShaderEffect
    {
        private static PixelShader shader;

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(nqSharpenShaderEffect), 0);

        public static readonly DependencyProperty TextureSize2DProperty = DependencyProperty.Register("TextureSize2D", typeof(Size),
            typeof(nqSharpenShaderEffect), new UIPropertyMetadata(new Size(1, 1), PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double),
            typeof(nqSharpenShaderEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty AmountProperty = DependencyProperty.Register("Amount", typeof(double),
            typeof(nqSharpenShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        /// <summary>
        /// A new effect over the shared shader, which is loaded on the first call.
        /// </summary>
        public static nqSharpenShaderEffect Create()
        {
            shader ??= Shaders.Load(nameof(nqSharpenShaderEffect));
            return new nqSharpenShaderEffect();
        }

        private nqSharpenShaderEffect()
        {
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(TextureSize2DProperty);
            UpdateShaderValue(WidthProperty);
            UpdateShaderValue(AmountProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Size TextureSize2D
        {
            get { return (Size)GetValue(TextureSize2DProperty); }
            set { SetValue(TextureSize2DProperty, value); }
        }

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double Amount
        {
            get { return (double)GetValue(AmountProperty); }
            set { SetValue(AmountProperty, value); }
        }
    }
}
