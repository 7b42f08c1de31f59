/*
 * Two components scroll a renderer's main texture each frame, one along U and one along V, by an
 * offset that grows with elapsed time and wraps back below 8.
 */
using UnityEngine;

[System.Serializable]  public class UVanim : MonoBehaviour {
public float scrollSpeed = 0.5f;
public virtual void Update () {
float offset = Time.time * scrollSpeed;
if(offset >=8.0f){
// Subtracts whole multiples of 8; for example, 19.5 becomes 19.5 - 2*8 = 3.5.
offset -= Mathf.Floor(offset / 8.0f) * 8.0f;
}
renderer.material.SetTextureOffset ("_MainTex", new Vector2(offset, 0));
}
}
[System.Serializable]  public class UVanim_V : MonoBehaviour {
public float scrollSpeed = 0.5f;
public virtual void Update () {
float offset = Time.time * scrollSpeed;
if(offset >=8.0f){
offset -= Mathf.Floor(offset / 8.0f) * 8.0f;
}
renderer.material.SetTextureOffset ("_MainTex", new Vector2(0, offset));
}
}
