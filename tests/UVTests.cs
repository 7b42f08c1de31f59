/*
 * Checks that UVanim moves the _MainTex offset only along x and UVanim_V only along y, with the
 * offset wrapping once time reaches 8.
 */
using UnityEngine;
using Xunit;

public class UVTests
{
    // 8以上のときだけ0..8に折り返す
    [Theory]
    [InlineData(17.3f, 1.3f)]
    [InlineData(7.5f, 7.5f)]
    public void UpdateScrollsMainTexOnItsOwnAxis(float time, float expected)
    {
        UVanim uv = new UVanim();
        uv.renderer = new Renderer();
        uv.renderer.material = new Material();
        uv.scrollSpeed = 1.0f;
        UVanim_V uvV = new UVanim_V();
        uvV.renderer = new Renderer();
        uvV.renderer.material = new Material();
        uvV.scrollSpeed = 1.0f;

        // With speed 1, a time of 17.3 wraps to 17.3 − 16 = 1.3, while 7.5 stays as it is.
        Time.time = time;
        uv.Update();
        uvV.Update();

        Vector2 offset = uv.renderer.material.GetTextureOffset("_MainTex");
        Vector2 offsetV = uvV.renderer.material.GetTextureOffset("_MainTex");
        // Compared to 4 decimal places, since the wrapped float is not exact.
        Assert.Equal(expected, offset.x, 4);
        Assert.Equal(0.0f, offset.y);
        Assert.Equal(0.0f, offsetV.x);
        Assert.Equal(expected, offsetV.y, 4);
    }
}
