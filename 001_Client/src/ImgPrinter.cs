/*
 * Editor-only texture helpers. A Texture2D is encoded to PNG and written to disk. A RenderTexture
 * is bound as the active target and its pixels are read into a temporary Texture2D, which is then
 * destroyed, before the previous color and depth buffers are restored.
 */
using System.Diagnostics;
using UnityEngine;
using System.IO;

public  class  ImgPrinter
{
    /// <summary>
    /// Because of Conditional, calls to this method are removed at compile time unless UNITY_EDITOR
    /// is defined.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    public static   void Print(Texture tex, string sPngName)
    {
        if(tex is Texture2D)
        {
        }
        else if (tex is RenderTexture)
        {
        }
    }


    [Conditional("UNITY_EDITOR")]
    private static void Print(Texture2D tex, string sPngName)
    {
        byte[] bytes = tex.EncodeToPNG();
        FileStream file = File.Create(sPngName + ".png");
        file.Write(bytes, 0, bytes.Length);
        file.Close();
    }


    [Conditional("UNITY_EDITOR")]
    private static void Print(RenderTexture tex, string sPngName)
    {
        {
            RenderBuffer savedRT = Graphics.activeColorBuffer;
            RenderBuffer savedRB = Graphics.activeDepthBuffer;

            Graphics.SetRenderTarget(tex);

            int w = tex.width;
            int h = tex.height;
            Texture2D image = new Texture2D(w, h, TextureFormat.ARGB32, false);
            // ReadPixels copies from whichever render target is active, which is why
            // SetRenderTarget runs first and the saved buffers are restored afterwards.
            image.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            UnityEngine.Object.Destroy(image);

            Graphics.SetRenderTarget(savedRT, savedRB);
        }
    }
}
