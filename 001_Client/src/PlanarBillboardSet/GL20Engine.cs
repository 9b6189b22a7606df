/*
 * CPU-side billboard backend. Each slot owns four vertices, four UVs and six triangle indices in
 * parallel lists, all kept in one dynamic Mesh. OnNewSlotsAllocated appends zeroed quads, and
 * ProcessNewBillboardSlot writes positions, the texture rect and a color packed into z.
 * ProcessRefreshOfBillboardSlot rewrites positions or collapses a hidden quad. Three dirty flags
 * record which lists changed, and AfterDataRefresh uploads only those.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace PlanarBillboardSet
{
	//! Billboard generators, based on the most common OpenGL version - 2.0
	//! This class uses CPU to generate geometry. Very old graphic cards (such as Intel 946GZ)
	//! can handle 2.0, but not 3.0.
	public class GL20Engine : BaseEngine
	{
		public GL20Engine(MeshRenderer meshRenderer, MeshFilter meshFilter, Texture2D mainTexture)
		{
			var dataDrawerShader = Shader.Find("PlanarBillboardSet/DataDrawerLegacy");
			// When the legacy shader is unsupported, IsValid is false and no mesh or material is
			// created, so mMesh stays null.
			IsValid = dataDrawerShader.isSupported;
			if (IsValid) {
				mMesh = new Mesh();
				// MarkDynamic tells Unity the mesh will be rewritten often.
				mMesh.MarkDynamic();
				meshFilter.mesh = mMesh;

				var material = new Material(dataDrawerShader);
				material.mainTexture = mainTexture;
				meshRenderer.material = material;
			}
		}

		protected override void OnNewSlotsAllocated(int typeId, List<int> slots)
		{
			// Quads are appended in order, so the n-th allocated quad sits at vertices 4n..4n+3.
			// The lookups by SlotId * 4 below rely on SlotId matching that order.
			int vertNum = mVertices.Count;
			for (int i = 0, cnt = slots.Count; i < cnt; i++) {
				mVertices.Add (new Vector3 (0f, 0f, 0f));
				mVertices.Add (new Vector3 (0f, 0f, 0f));
				mVertices.Add (new Vector3 (0f, 0f, 0f));
				mVertices.Add (new Vector3 (0f, 0f, 0f));

				mTexCoords.Add (new Vector2 (0f, 0f));
				mTexCoords.Add (new Vector2 (0f, 0f));
				mTexCoords.Add (new Vector2 (0f, 0f));
				mTexCoords.Add (new Vector2 (0f, 0f));

				// There are two triangles per quad, (0,1,2) and (2,1,3). They run over the corners
				// bottom-left, bottom-right, top-left and top-right and share the 1-2 diagonal.
				mTriangles.Add (vertNum);
				mTriangles.Add (vertNum+1);
				mTriangles.Add (vertNum+2);
				mTriangles.Add (vertNum+2);
				mTriangles.Add (vertNum+1);
				mTriangles.Add (vertNum+3);
				vertNum += 4;
			}
			mTopologyAppended = true;
		}

		protected override void ProcessNewBillboardType(BillboardTypeImpl billboardType)
		{
		}

		protected override void ProcessNewBillboardSlot(BillboardImpl billboard)
		{
			mPositionModified = true;
			mTexDataModified = true;

			var t = billboard.Type;
			// These are half extents. With Scale 2, GeomWidth 10 and GeomHeight 4, w is 1, hw is
			// 10 and hh is 4, so the quad spans x±10 and y±4.
			float w = 0.5f * billboard.Scale, hw = w * t.GeomWidth, hh = w * t.GeomHeight;
			float x = billboard.X, y = billboard.Y;
			var rt = t.TextureRect;
			var c = t.Color;
			// Capping at 254/255 keeps g + b/255 below 1. The green and blue terms therefore add
			// less than one red step (1/255) to z.
			c.r = Math.Min (c.r, 254.0f/255.0f);
			c.g = Math.Min (c.g, 254.0f/255.0f);
			c.b = Math.Min (c.b, 254.0f/255.0f);
			// Packs the color into depth. For example, red 0.5, green 0.25 and blue 0 gives z =
			// 0.5 + 0.25/255 ≈ 0.50098.
			float z = c.r + (c.g + (c.b / 255.0f)) / 255.0f;

			int i = billboard.SlotId * 4;
			mVertices [i] = new Vector3 (x - hw, y - hh, z);
			mVertices [i+1] = new Vector3 (x + hw, y - hh, z);
			mVertices [i+2] = new Vector3 (x - hw, y + hh, z);
			mVertices [i+3] = new Vector3 (x + hw, y + hh, z);

			mTexCoords [i] = new Vector2 (rt.xMin, rt.yMin);
			mTexCoords [i+1] = new Vector2 (rt.xMax, rt.yMin);
			mTexCoords [i+2] = new Vector2 (rt.xMin, rt.yMax);
			mTexCoords [i+3] = new Vector2 (rt.xMax, rt.yMax);
		}

		protected override void ProcessRefreshOfBillboardSlot(BillboardImpl billboard)
		{
			mPositionModified = true;
			int i = billboard.SlotId * 4;
			if (billboard.Visible) {
				var t = billboard.Type;
				// As for a new slot, this recomputation applies billboard.Scale.
				float w = 0.5f * billboard.Scale, hw = w * t.GeomWidth, hh = w * t.GeomHeight;
				// z is read back from the stored vertex so the packed color survives a move.
				float x = billboard.X, y = billboard.Y, z = mVertices[i].z;
				mVertices [i] = new Vector3 (x - hw, y - hh, z);
				mVertices [i+1] = new Vector3 (x + hw, y - hh, z);
				mVertices [i+2] = new Vector3 (x - hw, y + hh, z);
				mVertices [i+3] = new Vector3 (x + hw, y + hh, z);
			}
			else {
				// A hidden billboard collapses to a zero-area quad at the origin instead of being
				// removed. This keeps slot indices and the packed color intact.
				var z = mVertices [i].z;
				mVertices [i] = new Vector3 (0f, 0f, z);
				mVertices [i+1] = new Vector3 (0f, 0f, z);
				mVertices [i+2] = new Vector3 (0f, 0f, z);
				mVertices [i+3] = new Vector3 (0f, 0f, z);
			}
			billboard.ClearInvalidateFlag ();
		}

		/// <summary>
		/// Vertices are set before triangles because Unity rejects triangle indices beyond the
		/// current vertex count. UploadMeshData(false) keeps the mesh readable so the lists can
		/// keep being written to it.
		/// </summary>
		protected override void AfterDataRefresh()
		{
			bool dirty = false;
			if (mPositionModified) {
				mPositionModified = false;
				dirty = true;
				mMesh.SetVertices (mVertices);
			}
			if (mTexDataModified) {
				mTexDataModified = false;
				dirty = true;
				mMesh.SetUVs (0, mTexCoords);
			}
			if (mTopologyAppended) {
				mTopologyAppended = false;
				dirty = true;
				mMesh.SetTriangles (mTriangles, 0);
			}
			if (dirty)
				mMesh.UploadMeshData (false);
		}

		private readonly Mesh mMesh;
		private readonly List<Vector3> mVertices = new List<Vector3>();
		private readonly List<Vector2> mTexCoords = new List<Vector2>();
		private readonly List<int> mTriangles = new List<int>();
		private bool mPositionModified = false;
		private bool mTexDataModified = false;
		private bool mTopologyAppended = false;
	}
}
