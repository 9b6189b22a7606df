/*
 * Demo driver for the billboard set. Start initialises the set with sprite1's texture as its atlas
 * and registers a red type and a green type, each with a pool of 5. It then builds two billboards
 * of the first type and one of the second. Update moves each billboard along its own path every
 * frame. Both sprites must share that atlas, or RegisterBillboardType returns null and Construct
 * throws.
 */
using UnityEngine;

public class PlanarBillboardSetTest : MonoBehaviour {
	public PlanarBillboardSetBehaviour BillboardSet;
	public Sprite sprite1;
	public Sprite sprite2;

	// Use this for initialization
	void Start () {
		BillboardSet.Init (sprite1.texture);
		// Width and height are the sprite's pixel size divided by the set's local scale on each
		// axis.
		type1 = BillboardSet.RegisterBillboardType (sprite1.rect.width / this.BillboardSet.transform.localScale.x,
			sprite1.rect.height / this.BillboardSet.transform.localScale.y, sprite1, Color.red, 5);
		billboard1 = type1.Construct();
		billboard2 = type1.Construct();
		type2 = BillboardSet.RegisterBillboardType (sprite2.rect.width / this.BillboardSet.transform.localScale.x,
			sprite2.rect.height / this.BillboardSet.transform.localScale.y, sprite2, Color.green, 5);
		billboard3 = type2.Construct();
	}

	// Update is called once per frame
	void Update () {
		// billboard1 circles (0.2, 0.2) at radius 0.2, one turn every 20π ≈ 62.8 s. billboard2
		// circles (0.7, 0.7) every π ≈ 3.14 s. billboard3 traces a 0.3 by 0.1 ellipse around (0.5,
		// 0.5) every 2π/3 ≈ 2.09 s.
		billboard1.MoveTo (0.2f + 0.2f * Mathf.Cos(Time.time / 10), 0.2f + 0.2f * Mathf.Sin(Time.time / 10));
		billboard2.MoveTo (0.7f + 0.2f * Mathf.Cos(Time.time * 2), 0.7f + 0.2f * Mathf.Sin(Time.time * 2));
		billboard3.MoveTo (0.5f + 0.3f * Mathf.Cos(Time.time * 3), 0.5f + 0.1f * Mathf.Sin(Time.time * 3));
	}

	private PlanarBillboardSet.BillboardType type1;
	private PlanarBillboardSet.BillboardType type2;
	private PlanarBillboardSet.Billboard billboard1;
	private PlanarBillboardSet.Billboard billboard2;
	private PlanarBillboardSet.Billboard billboard3;
}
