using UnityEngine;


/// <summary>
/// Both components are fetched in Init, so they must exist on this object.
/// </summary>
[RequireComponent (typeof (MeshRenderer))]
[RequireComponent (typeof (MeshFilter))]
//! Monobehaviour component for efficient billboard set
public class PlanarBillboardSetBehaviour : MonoBehaviour {
	/// <summary>
	/// The component stays disabled until Init creates an engine, since OnRenderObject would fail
	/// without one.
	/// </summary>
	public void Awake()
	{
		if (mBillboardEngine == null)
			enabled = false;
	}

	public void Init(Texture2D atlasTexture)
	{
		this.atlasTexture = atlasTexture;
		// When the GL30 engine is not valid, this falls back to the CPU-based GL20 engine.
		if (Force20Engine) {
			mBillboardEngine = new PlanarBillboardSet.GL20Engine (GetComponent<MeshRenderer> (), GetComponent<MeshFilter> (), atlasTexture);
		} else {
			mBillboardEngine = new PlanarBillboardSet.GL30Engine (GetComponent<MeshRenderer> (), GetComponent<MeshFilter> (), atlasTexture);
			if (!mBillboardEngine.IsValid)
				mBillboardEngine = new PlanarBillboardSet.GL20Engine (GetComponent<MeshRenderer> (), GetComponent<MeshFilter> (), atlasTexture);
		}
		enabled = true;
	}

	private void OnRenderObject()
	{
		mBillboardEngine.Prepare ();
	}

	//! geomWidth is width of billboard as it is in the original sprite sheet
	//! geomHeight, respectively, is height and may differ (not recommended though)
	//! @poolSize tell the engine, how many Billboards of this kind we are going to use
	public PlanarBillboardSet.BillboardType RegisterBillboardType(float geomWidth, float geomHeight, Sprite sprite, Color color, int poolSize)
	{
		if (mBillboardEngine == null) {
			Log.e ("Call Init");
			return null;
		}
		// Atlas membership is checked by texture name only.
		if (sprite.texture.name != atlasTexture.name) {
			Log.e ("Sprite {0} doesn't belong to atlas texture {1} ({2}). It's atlas is {3} ({4})", 
				sprite.name, atlasTexture, atlasTexture.GetNativeTexturePtr(), 
				sprite.texture, sprite.texture.GetNativeTexturePtr());
			return null;
		}
		// Pixel rect is normalized to 0..1 atlas UVs; a 64 px x in a 512 px atlas gives 0.125.
		Rect normTextureRect = new Rect (sprite.textureRect.x / atlasTexture.width, sprite.textureRect.y / atlasTexture.height,
			sprite.textureRect.width / atlasTexture.width, sprite.textureRect.height / atlasTexture.height);
		var result = mBillboardEngine.RegisterBillboardType(geomWidth, geomHeight, normTextureRect, color, poolSize);
		return result;
	}

	public bool Force20Engine = true;
	private PlanarBillboardSet.Engine mBillboardEngine = null;
	private Texture2D atlasTexture;
}
