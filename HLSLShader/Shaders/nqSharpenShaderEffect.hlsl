// The live view's sharpening (nqSharpenShaderEffect), compiled by Shaders.Load (ps_3_0, entry point
// main). The element is TextureSize2D pixels large; each pixel is set off against the mean of its
// neighbours up to Width pixels away (left, right, above and below, at half and at full Width),
// with the strength Amount.
sampler2D Input : register(s0);
float2 TextureSize2D : register(c0);
float Width : register(c1);
float Amount : register(c2);

float4 main(float2 uv : TEXCOORD0) : COLOR0
{
    float4 color = tex2D(Input, uv);
    float2 step = Width / max(TextureSize2D, 1);
    float4 around = 0;
    [unroll] for (int i = 1; i <= 2; i++)
    {
        float2 d = step * i / 2;
        around += tex2D(Input, uv + float2(d.x, 0)) + tex2D(Input, uv - float2(d.x, 0))
            + tex2D(Input, uv + float2(0, d.y)) + tex2D(Input, uv - float2(0, d.y));
    }
    float4 sharpened = color + Amount * (color - around / 8);
    // colours are premultiplied by alpha, which stays
    return float4(clamp(sharpened.rgb, 0, color.a), color.a);
}
