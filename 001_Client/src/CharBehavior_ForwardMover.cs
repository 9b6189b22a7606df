/*
 * Moves a hero in a straight line to endPosition at constant speed, can turn it to face the
 * direction of travel, and then removes this component. Init starts the move, so it is called
 * right after the component is added.
 */
using UnityEngine;
using System.Collections;

public class CharBehavior_ForwardMover : MonoBehaviour
{
    private GameObject hero = null;
    float moveTime;
    Vector3 startPosition;
    Vector3 endPosition;
    Vector3 rotate;
    bool lookAtMoveDirection;

    public void Init(GameObject _hero, float _moveTime, Vector3 _endPosition, bool _lookAtMoveDirection)
    {
        hero = _hero;
        moveTime = _moveTime;
        endPosition = _endPosition;
        lookAtMoveDirection = _lookAtMoveDirection;
        StartCoroutine("Move");
    }

    public IEnumerator Move()
    {
        if(hero != null)
        {
            if(moveTime > 0)
            {
                // This velocity covers the whole gap in moveTime seconds. For example, going from
                // (0,0,0) to (4,0,0) in 2 s gives (2,0,0) per second.
                Vector3 moveSpeed = (endPosition - hero.transform.position) / moveTime;
                float moveDistance = Vector3.Distance(endPosition, hero.transform.position);
                Vector3 startPos = hero.transform.position;
                float elapsedMoveTime = moveTime;
                // The loop stops when the time runs out or the hero has covered the original
                // distance. The final assignment then puts it exactly on endPosition, absorbing
                // any overshoot from the last frame.
                while (elapsedMoveTime > 0.0f && Vector3.Distance(startPos, hero.transform.position) < moveDistance)
                {
                    elapsedMoveTime -= Time.deltaTime;
                    hero.transform.position += Time.deltaTime * moveSpeed;
                    yield return null;
                    if (lookAtMoveDirection == true) hero.transform.LookAt(hero.transform.position + moveSpeed);
                }
                    hero.transform.position = endPosition;
            }
            else
            {
                // A zero or negative moveTime turns the hero and teleports it in a single step.
                if (lookAtMoveDirection == true) hero.transform.LookAt(endPosition);
                hero.transform.position = endPosition;
            }

            Destroy(this);
        }
        
    }
}
