/*
 * Loops a demo dash along world Z, alternating between two phases that use range and range2 and
 * that reset the yaw to rotation2 or 0 at dashResetTime.
 */
using UnityEngine;

public class demolisher_demo_script : MonoBehaviour
{
    float deltaTime;
    bool state = true;
    public float range;
    public float range2;
    public float rotation2;
    public float dashStartTime;
    public float dashEndTime;
    public float dashResetTime;
    // Use this for initialization
    void Start () {
        
    }

    // Update is called once per frame
    void Update () {
        deltaTime += Time.deltaTime;
        if (state)
        {
            // z grows linearly from 0 toward range between dashStartTime and dashEndTime; for
            // example, start 1, end 2 and range 10 give z = 5 at time 1.5.
            if (deltaTime >= dashStartTime && deltaTime < dashEndTime)
                transform.position = new Vector3(transform.position.x, transform.position.y,
                    range * (1 - (dashEndTime - deltaTime) / (dashEndTime - dashStartTime)));
            // At the reset the object returns to the origin with the next phase's yaw, the timer
            // restarts and the phase flips.
            if (deltaTime >= dashResetTime)
            {
                transform.localRotation = Quaternion.Euler(new Vector3(0, rotation2, 0));
                transform.position = new Vector3(0, 0, 0);
                deltaTime = 0;
                state = !state;
            }
        }
        if (!state)
        {
            if (deltaTime >= dashStartTime && deltaTime < dashEndTime)
                transform.position = new Vector3(transform.position.x, transform.position.y,
                    range2 * (1 - (dashEndTime - deltaTime) / (dashEndTime - dashStartTime)));
            if (deltaTime >= dashResetTime)
            {
                transform.position = new Vector3(0, 0, 0);
                transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
                deltaTime = 0;
                state = !state;
            }
        }
    }
}
