using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace HLSLShader
{
    /// <summary>
    /// Zooms the element's image on the GPU (pixel shader Shaders/nqZoomShaderEffect.hlsl): the
    /// element is TextureSize2D pixels large, the image fills it less the Paddings (left, top,
    /// right, bottom) that it leaves empty, and is shown Zoom times enlarged, moved by OffsetX and
    /// OffsetY. Shader registers: s0 the input, c0 TextureSize2D, c1 Zoom, c2 OffsetX, c3 OffsetY,
    /// c4 Paddings.
    /// </summary>
    public class nqZoomShaderEffect : ShaderEffect
    {
        private static PixelShader shader;

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(nqZoomShaderEffect), 0);

        public static readonly DependencyProperty TextureSize2DProperty = DependencyProperty.Register("TextureSize2D", typeof(Size),
            typeof(nqZoomShaderEffect), new UIPropertyMetadata(new Size(1, 1), PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double),
            typeof(nqZoomShaderEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register("OffsetX", typeof(double),
            typeof(nqZoomShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register("OffsetY", typeof(double),
            typeof(nqZoomShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty PaddingsProperty = DependencyProperty.Register("Paddings", typeof(Point4D),
            typeof(nqZoomShaderEffect), new UIPropertyMetadata(new Point4D(), PixelShaderConstantCallback(4)));

        /// <summary>
        /// A new effect over the shared shader, which is loaded on the first call.
        /// </summary>
        public static nqZoomShaderEffect Create()
        {
            shader ??= Shaders.Load(nameof(nqZoomShaderEffect));
            return new nqZoomShaderEffect();
        }

        private nqZoomShaderEffect()
        {
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(TextureSize2DProperty);
            UpdateShaderValue(ZoomProperty);
            UpdateShaderValue(OffsetXProperty);
            UpdateShaderValue(OffsetYProperty);
            UpdateShaderValue(PaddingsProperty);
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

        public double Zoom
        {
            get { return (double)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }

        public double OffsetX
        {
            get { return (double)GetValue(OffsetXProperty); }
            set { SetValue(OffsetXProperty, value); }
        }

        public double OffsetY
        {
            get { return (double)GetValue(OffsetYProperty); }
            set { SetValue(OffsetYProperty, value); }
        }

        public Point4D Paddings
        {
            get { return (Point4D)GetValue(PaddingsProperty); }
        }

        /// <summary>
        /// The empty margins of the element around the image, in pixels.
        /// </summary>
        public void SetPaddings(double aLeft, double aTop, double aRight, double aBottom)
        {
            SetValue(PaddingsProperty, new Point4D(aLeft, aTop, aRight, aBottom));
        }
    }
}
