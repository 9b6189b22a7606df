/*
 * Slides its object along world Z by a set distance over a set time after a delay, holds, snaps
 * back to the start and then removes itself.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnimationFXMonoBehaviorMoverForward : MonoBehaviour
{
    private float moveTime;
    private float moveOffsetAlongLocalZ;
    private float holdTimeAfterMove;

    public void Init(float _startDelay, float _moveTime, float _moveOffsetAlongLocalZ, float _holdTimeAfterMove)
    {
        moveTime = _moveTime;
        moveOffsetAlongLocalZ = _moveOffsetAlongLocalZ;
        holdTimeAfterMove = _holdTimeAfterMove;
        
        StartCoroutine("MoveForward", _startDelay);
    }

    public IEnumerator MoveForward(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (moveTime > 0)
        {
            float startPosZ = gameObject.transform.position.z;
            var startPos = gameObject.transform.position;
            var endPos = startPosZ + this.moveOffsetAlongLocalZ;

            // Speed is the offset divided by the time, so 6 units in 1 second moves 6 units per
            // second; the last frame can pass the end point before the reset.
            var stepVector = new Vector3(0, 0, moveOffsetAlongLocalZ / this.moveTime);

            // Only a positive offset moves anything; with a zero or negative offset this loop ends
            // at once.
            while (gameObject.transform.position.z < endPos)
            {
                gameObject.transform.position += stepVector * Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(this.holdTimeAfterMove);
            gameObject.transform.position = startPos;

            Destroy(this);
        }
    }
}
