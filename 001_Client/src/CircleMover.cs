/*
 * Moves a hero around a circle centred on where it stood at Start, optionally facing along its
 * path. It can also pause on a repeating schedule, switching Animator bools between a move state
 * and a stay state.
 */
using UnityEngine;

public class CircleMover : MonoBehaviour
{
    [SerializeField]
    public GameObject hero = null;
    [SerializeField]
    public float speed                  = 5.0f;    
    [SerializeField]
    public float radius                 = 3.0f;    
    [SerializeField]
    public bool lookAtMoveDirrection    = true;
    [SerializeField]
    public float howOftenStop           = 3.0f;
    [SerializeField]
    public float stoppingTime           = 3.0f;
    [SerializeField]
    public bool stopping                = false;

    private Vector3 startPosition = Vector3.zero;
    private float currentRadialAngle     = 0;

    [SerializeField]
    public bool SetAnimStates = true;
    [SerializeField]
    public string moveState = "Run";    
    [SerializeField]
    public string stayState = "Idle";   

    private bool MoveStateStarted                           = false;
    private bool StayStateStarted                           = false;
    
    private Animator animator = null;

    private void Start()
    {              
        // The hero defaults to this object. Since the circle is centred on its starting point, the
        // first frame moves it out onto the circle.
        if(hero == null) hero = gameObject;
        animator = hero.GetComponent<Animator>();
        startPosition = hero.transform.position;
    }

    /// <summary>
    /// Sets the named parameter true and every other parameter false, whatever its type.
    /// </summary>
    private void SetState(Animator _animator, string stateName)
    {        
        AnimatorControllerParameter[] ACparams = _animator.parameters;

        for (int i=0;i<ACparams.Length;i++)
        {
            if(ACparams[i].name == stateName)
                _animator.SetBool(stateName, true);
            else
                _animator.SetBool(ACparams[i].name, false);

        }      
    }

    private void Update()
    {
        float _stopPeriod = howOftenStop + stoppingTime; 
        // Real time since startup is wrapped into a period of howOftenStop plus stoppingTime. For
        // example, with 3 and 3 the hero moves for the first 3 s of every 6 s and pauses for the
        // rest, independent of Time.timeScale.
        if(stopping && (Mathf.Repeat(Time.realtimeSinceStartup, _stopPeriod) > (howOftenStop)))
        {

            // The two flags make each state switch happen once per transition rather than every
            // frame.
            if(SetAnimStates && !StayStateStarted)
            {
                StayStateStarted                           = true;
                MoveStateStarted                           = false;
                SetState(animator, stayState );
            }
            return;
        }
        if(SetAnimStates && !MoveStateStarted)
        {
            StayStateStarted                           = false;
            MoveStateStarted                           = true;
            SetState(animator, moveState );
        }

        Vector3 tmpPos = hero.transform.position;
        
        float deltaAngel = Time.deltaTime * speed;

        // Converts linear speed into degrees along the arc. For example, with a speed of 5 and a
        // radius of 3, one second turns 5 * 180 / (3π), about 95.5 degrees.
        currentRadialAngle  -=  deltaAngel * 180.0f / (radius * Mathf.PI);

        hero.transform.position =  startPosition + new Vector3(Mathf.Cos(currentRadialAngle / 180.0f * Mathf.PI), 0, Mathf.Sin(currentRadialAngle / 180.0f * Mathf.PI))  * radius;
        
        if(lookAtMoveDirrection) 
        {
            // Faces along the step just taken.
            hero.transform.LookAt(hero.transform.position + hero.transform.position - tmpPos);
        }

    }
}
