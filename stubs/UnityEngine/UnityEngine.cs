// Unity エンジン(ホスト)の代用品: スクリプトが呼ぶものだけを持つ。エンジン本体は作り直さない。
// Stand-in for the Unity engine, the host program: only what the project's scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Material
    {
        // テクスチャ名ごとのオフセット
        private Dictionary<string, Vector2> m_TextureOffset = new Dictionary<string, Vector2>();

        public void SetTextureOffset(string name, Vector2 offset)
        {
            m_TextureOffset[name] = offset;
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector2 offset;
            m_TextureOffset.TryGetValue(name, out offset);
            return offset;
        }
    }

    public class Renderer
    {
        public Material material;
    }

    public class MonoBehaviour
    {
        public Renderer renderer;
    }

    /// <summary>
    /// Time.time is a writable field here, unlike in Unity, where it is a read-only property that
    /// the engine advances.
    /// </summary>
    public static class Time
    {
        // ホスト側(エンジンの役をする呼び出し元)が毎フレーム設定する
        public static float time;
    }

    public static class Mathf
    {
        public static float Floor(float f)
        {
            return (float)Math.Floor(f);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
