/*
 * Every stayTime seconds, jumps the object to a random local position with each axis within plus
 * or minus offsetMove; for example, (1, 0, 2) keeps y at 0.
 */
using UnityEngine;

public class PanicMoving : MonoBehaviour
{
    [SerializeField] public Vector3 offsetMove = Vector3.zero;
    [SerializeField] public float stayTime = 1f;

    private float counter = 0;
    
    void Start()
    {
        counter = stayTime;
    }

    // Update is called once per frame
    void Update()
    {
        counter -= Time.deltaTime;
        if (counter < 0)
        {
            counter = stayTime;
            transform.localPosition = Vector3.Scale(new Vector3((Random.value - 0.5f) * 2, (Random.value - 0.5f) * 2, (Random.value - 0.5f) * 2),
                                offsetMove);
        }        
    }
}
