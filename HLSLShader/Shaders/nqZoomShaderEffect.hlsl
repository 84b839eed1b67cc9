// The live view's zoom (nqZoomShaderEffect), compiled by Shaders.Load (ps_3_0, entry point main).
// The element is TextureSize2D pixels large; the image fills it less the Paddings (left, top,
// right, bottom) and is shown Zoom times enlarged from its top left corner, moved by OffsetX and
// OffsetY (fractions of the image). Outside the image the element stays empty.
sampler2D Input : register(s0);
float2 TextureSize2D : register(c0);
float Zoom : register(c1);
float OffsetX : register(c2);
float OffsetY : register(c3);
float4 Paddings : register(c4);

float4 main(float2 uv : TEXCOORD0) : COLOR0
{
    float2 topLeft = Paddings.xy;
    float2 imageSize = max(TextureSize2D - Paddings.xy - Paddings.zw, 1);
    float2 inImage = (uv * TextureSize2D - topLeft) / max(Zoom, 0.0001) / imageSize + float2(OffsetX, OffsetY);
    if (any(inImage < 0) || any(inImage > 1))
        return float4(0, 0, 0, 0);
    return tex2D(Input, (topLeft + inImage * imageSize) / TextureSize2D);
}
