/*
 * Plays a reusable effect at a caster's anchor through a small state machine. Init creates the
 * instance hidden, and Play moves to Delay. Once the delay passes the instance appears at the
 * anchor, the fade tween starts after the lifetime, and the instance is hidden again after the
 * fade. Because it is only hidden and never destroyed, calling Play again replays the same
 * instance.
 */
using UnityEngine;
using Visual;
using Shared;
using Constants = Shared.Constants;
using Time = UnityEngine.Time;
using Visual.Tweens;

public class CharBehavior_PlayFX_Runtime : MonoBehaviour {

    private enum States { Inactive, Delay, Play, Fadeout }

    GameObject              caster;
    Constants.AnchorType    fxCasterHeroAnchorName;
    GameObject              fx;    
    float                   fxLifetime;
    float                   fxStartDelay;

    Transform   anchorTransform;
    FXTween     fadeoutComponent;

    /// <summary>
    /// Counted from the last Play call, so each threshold below is cumulative. For example, with a
    /// delay of 0.5, a lifetime of 2 and a fade of 1, the effect appears at 0.5 s, starts fading at
    /// 2.5 s and is hidden at 3.5 s.
    /// </summary>
    float elapsedTime;
    float fadeOutTime;
    States state;

    public void Init(GameObject _caster, Constants.AnchorType _fxCasterHeroAnchorName, GameObject _fx, float _fxLifetime, float _fxStartDelay) 
    {
        caster = _caster;
        fxCasterHeroAnchorName = _fxCasterHeroAnchorName;
        fx = Instantiate(_fx);
        fx.SetActive(false);
        fadeoutComponent = fx.GetComponent<FXTween>();
        if (fadeoutComponent != null)
            fadeOutTime = fadeoutComponent.Duration;
        fxLifetime = _fxLifetime;
        fxStartDelay = _fxStartDelay;

        // The caster must carry an AnchorsManager. The anchor is looked up once here and reused on
        // every replay.
        AnchorsManager anchorManager = caster.GetComponent<AnchorsManager>();
        anchorTransform = anchorManager.GetAnchor(fxCasterHeroAnchorName);

        state = States.Inactive;
    }

    void Update()
    {
        switch (state)
        {
            case States.Inactive:
                break;

            case States.Delay:
                {
                    elapsedTime += Time.deltaTime;
                    if (elapsedTime >= fxStartDelay)
                    {
                        fx.SetActive(true);
                        fx.transform.position = anchorTransform.transform.position;
                        // Turns the effect straight away from this component's object on the
                        // horizontal plane, then parents it to the anchor so it follows.
                        Vector3 lookAtPos = fx.transform.position + (fx.transform.position - new Vector3(transform.position.x, fx.transform.position.y, transform.position.z));
                        fx.transform.LookAt(lookAtPos);
                        fx.transform.parent = anchorTransform.transform;
                        state = States.Play;
                    }
                    break;
                }

            case States.Play:
                {
                    elapsedTime += Time.deltaTime;
                    if (elapsedTime >= fxStartDelay + fxLifetime)
                    {
                        state = States.Fadeout;
                        if (fadeoutComponent != null)
                            fadeoutComponent.Play();
                    }
                    break;
                }

            case States.Fadeout:
                {
                    elapsedTime += Time.deltaTime;
                    if (elapsedTime >= fxStartDelay + fxLifetime + fadeOutTime)
                    {
                        if (fx != null)
                            fx.SetActive(false);
                        state = States.Inactive;
                    }
                    break;
                }
        }

    }

    public void Play()
    {
        state = States.Delay;
        elapsedTime = 0;
    }

    /// <summary>
    /// Hides the instance at once and returns to Inactive; a later Play starts again from the
    /// delay.
    /// </summary>
    public void Stop()
    {
        state = States.Inactive;
        if(fx != null)
        {
            fx.SetActive(false);            
        }
    }
}
