/*
 * GPU-side billboard backend. Per-billboard data lives in a 512×4 float RenderTexture, and the
 * mesh holds only placeholder quads whose vertices carry lookup coordinates into that texture.
 * TextureWriter paints single texels with immediate-mode GL: row 0 at column SlotId holds position
 * and scale, and rows 1 to 3 at column TypeId hold size, texture rect and color. MeshWriter
 * appends quads as slots are allocated. Writes open a GL batch lazily and AfterDataRefresh closes
 * it, so Apply must follow any Write in the same refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace PlanarBillboardSet
{
	//! Billboard generators, based on OpenGL 3.0
	//! This class uses simple geometry (empty quads), relying on GPU to apply transforms, and
	//! read data like slot positions or texture borders from a special roll, filled with data.
	public class GL30Engine : BaseEngine
	{
		public GL30Engine(MeshRenderer meshRenderer, MeshFilter meshFilter, Texture2D mainTexture)
		{
			// Validity needs both this shader and ARGBFloat render texture support; if either
			// check fails, both writers stay null.
			var dataDrawerShader = Shader.Find("PlanarBillboardSet/DataDrawer");
			if (!dataDrawerShader.isSupported)
				Log.w ("PlanarBillboardSet/DataDrawer shader is not supported");
			IsValid = dataDrawerShader.isSupported;
			if (IsValid) {
				if (!SystemInfo.SupportsRenderTextureFormat (RenderTextureFormat.ARGBFloat)) {
					Log.w ("RenderTextureFormat.ARGBFloat is not supported");
					IsValid = false;
					return; 
				}

				// The width of 512 limits slot and type indices to 0..511. Point filtering stops
				// neighbouring texels from blending when the texture is sampled.
				var rtex = new RenderTexture (N_MAX_BILLBOARDS, 4, 0, RenderTextureFormat.ARGBFloat);
				rtex.filterMode = FilterMode.Point;
				mTextureWriter = new TextureWriter (rtex);
				var mesh = new Mesh ();
				mMeshWriter = new MeshWriter (mesh);
				meshFilter.mesh = mesh;

				var material = new Material (dataDrawerShader);
				material.mainTexture = mainTexture;
				// The data texture is bound as _DataTex, while the atlas is bound as the main
				// texture.
				material.SetTexture ("_DataTex", rtex);
				meshRenderer.material = material;
			}
		}

		protected override void BeforeDataRefresh()
		{
			// IsCreated is false before first use and after a RenderTexture's contents are lost.
			// In that case MarkAllDataAsNew runs before any writes in this refresh.
			if (!mTextureWriter.TextureCreated) {
				MarkAllDataAsNew ();
			}
		}

		protected override void AfterDataRefresh()
		{
			// Ends the open GL batch before the mesh upload; each Apply does nothing when nothing
			// changed.
			mTextureWriter.Apply ();
			mMeshWriter.Apply ();
		}

		protected override void ProcessNewBillboardType(BillboardTypeImpl billboardType)
		{
			// Type and slot data share columns but use different rows, so type 0 and slot 0 both
			// live in column 0 without overlap.
			int typeIdx = billboardType.TypeId;
			mTextureWriter.Write (typeIdx, 1, new Color (billboardType.GeomWidth, billboardType.GeomHeight, 0f, 1.0f));
			mTextureWriter.Write (typeIdx, 2, new Color (billboardType.TextureRect.x, billboardType.TextureRect.y,
				billboardType.TextureRect.width, billboardType.TextureRect.height));
			mTextureWriter.Write (typeIdx, 3, billboardType.Color);
		}

		protected override void ProcessNewBillboardSlot(BillboardImpl billboard)
		{
			// X, Y and Scale go into RGB; a float texture stores them without clamping to 0..1.
			mTextureWriter.Write (billboard.SlotId, 0, new Color (billboard.X, billboard.Y, billboard.Scale, 1.0f));
		}

		protected override void ProcessRefreshOfBillboardSlot(BillboardImpl billboard)
		{
			mTextureWriter.Write (billboard.SlotId, 0, new Color (billboard.X, billboard.Y, billboard.Scale, 1.0f));
			billboard.ClearInvalidateFlag ();
		}

		protected override void OnNewSlotsAllocated(int typeId, List<int> slots)
		{
			mMeshWriter.Append (slots.Count, typeId);
		}

		private class MeshWriter
		{
			public MeshWriter(Mesh mesh)
			{
				mMesh = mesh;
			}

			/// <summary>
			/// pw and ph are each 1/512, the size of one texel in UV units. tx and ty point at
			/// texel centres; for example, typeId 3 gives tx = 3.5/512 ≈ 0.00684.
			/// </summary>
			public void Append(int quadsNumber, int typeId)
			{
				// coordinates of quad in texture slot
				const float pw = 1.0f / N_MAX_BILLBOARDS, ph = 1.0f / N_MAX_BILLBOARDS;
				// flat index of billboard type
				float tx = (typeId + 0.5f) * pw;
				// index of vertex in vertex array
				int vertNum = mVertices.Count;
				
				// map to 2x2 square (-1.0f .. 1.0f)
				const float s = (float)Math.PI * 0.25f;
				mNeedToRefresh = true;
				for (int i = 0; i < quadsNumber; i++) {
					// v coordinate of slot in texture
					int slotIdx = vertNum / 4;
					float ty = (slotIdx + 0.5f) * ph;
					// x stores the angles 5π/4, 7π/4, 3π/4 and π/4. Their cosine and sine signs
					// give the corners bottom-left, bottom-right, top-left and top-right, in the
					// same order as the triangles below. y and z carry the data-texture
					// coordinates.
					mVertices.Add (new Vector3 (s * 5.0f, ty, tx));
					mVertices.Add (new Vector3 (s * 7.0f, ty, tx));
					mVertices.Add (new Vector3 (s * 3.0f, ty, tx));
					mVertices.Add (new Vector3 (s * 1.0f, ty, tx));

					mTriangles.Add (vertNum);
					mTriangles.Add (vertNum+1);
					mTriangles.Add (vertNum+2);
					mTriangles.Add (vertNum+2);
					mTriangles.Add (vertNum+1);
					mTriangles.Add (vertNum+3);
					vertNum += 4;
				}
			}

			public void Apply()
			{
				if (mNeedToRefresh) {
					mNeedToRefresh = false;
					mMesh.SetVertices (mVertices);
					mMesh.SetTriangles (mTriangles, 0);
					// Passing false keeps the mesh readable, so later appends can write new
					// vertices and triangles from these lists.
					mMesh.UploadMeshData (false);	// keep cpu-side copy
				}
			}

			private readonly Mesh mMesh;
			private readonly List<Vector3> mVertices = new List<Vector3>();
			private readonly List<int> mTriangles = new List<int>();
			private bool mNeedToRefresh = false;
		}

		private class TextureWriter
		{
			public TextureWriter(RenderTexture rTexture)
			{
				mRTexture = rTexture;
				mDataWriteMaterial = new Material(Shader.Find("PlanarBillboardSet/DataWriter"));
				mDataWriteMaterial.SetVector ("_WriteMask", Vector4.one);
				mWriteMask = Vector4.one;
			}

			public bool TextureCreated
			{
				get {
					return mRTexture.IsCreated ();
				}
			}

			// if called during write operation, would apply changes in the mask immediately
			public void SetWriteMask(Vector4 mask)
			{
				// Masks closer than 0.1 count as equal, which avoids a material update and a batch
				// restart.
				if (Vector4.Distance (mask, mWriteMask) > 0.1) {
					mWriteMask = mask;
					mDataWriteMaterial.SetVector ("_WriteMask", mask);
					// apply mask to current batch of data explicitly
					if (mInWriteMode) {
						GL.End ();
						mDataWriteMaterial.SetPass (0);
						GL.Begin (GL.TRIANGLES);
					}
				}
			}

			public void Write(int x, int y, Color data)
			{
				// The first Write of a refresh binds the render texture and sets a pixel matrix so
				// one unit equals one texel. It then opens a triangle batch; later writes only add
				// vertices until Apply.
				if (!mInWriteMode) {
					mInWriteMode = true;
					bool newTexture = !mRTexture.IsCreated ();
					Graphics.SetRenderTarget (mRTexture);
					// MarkRestoreExpected suppresses Unity's warning about rendering into a
					// texture without clearing or discarding it first.
					mRTexture.MarkRestoreExpected ();
					GL.PushMatrix ();
					GL.LoadPixelMatrix (0, mRTexture.width, 0, mRTexture.height);
					// Only a freshly created texture is cleared; otherwise earlier texels must be
					// kept, because only changed entries are rewritten.
					if (newTexture) {
						GL.Clear (false, true, new Color (0f, 0f, 0f, 0f));
					}
					mDataWriteMaterial.SetPass(0);
					GL.Begin(GL.TRIANGLES);
				}
				// Two triangles cover the unit square from (x, y) to (x+1, y+1), which is exactly
				// one texel; for example, Write(7, 0, c) fills column 7 of row 0.
				GL.Color (data);
				GL.Vertex3 (x, y, 0);
				GL.Vertex3 (x+1, y, 0);
				GL.Vertex3 (x, y+1, 0);
				GL.Vertex3 (x+1, y, 0);
				GL.Vertex3 (x+1, y+1, 0);
				GL.Vertex3 (x, y+1, 0);
			}

			/// <summary>
			/// Undoes Write's setup in reverse order and unbinds the target; with no pending writes
			/// it does nothing.
			/// </summary>
			public void Apply()
			{
				if (mInWriteMode) {
					GL.End ();
					GL.PopMatrix ();
					Graphics.SetRenderTarget (null);
					mInWriteMode = false;
				}
			}

			private readonly RenderTexture mRTexture;
			private bool mInWriteMode = false;
			private readonly Material mDataWriteMaterial;
			private Vector4 mWriteMask;
		}

		/// <summary>
		/// Column count of the data texture, which caps both slot and type indices.
		/// </summary>
		private const int N_MAX_BILLBOARDS = 512;
		private readonly TextureWriter mTextureWriter;
		private readonly MeshWriter mMeshWriter;
	}
}
