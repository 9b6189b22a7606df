/*
 * Shows the Roshan bonus count, from 0 to 3, as a filled Image tinted with an ally or enemy colour
 * pair. Start empties the fill. SetActiveBonuses maps each count to a fixed fill fraction.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUIRoshanView : View
{
    /// <summary>
    /// The steps are not evenly spaced; for example, 2 bonuses fill 0.655 of the image.
    /// </summary>
    private const float BONUS_FILL_0 = 0f;
    private const float BONUS_FILL_1 = 0.35f;
    private const float BONUS_FILL_2 = 0.655f;
    private const float BONUS_FILL_3 = 1f;
    
	[SerializeField]
    private Image _backGround = null;

    [SerializeField]
	private Image _fill = null;

    /// <summary>
    /// Colours are written as 0–255 channels and divided by 255 to get Unity's 0–1 range, with full
    /// alpha.
    /// </summary>
    readonly Color _allyBackColor = new Color(0, 87, 201, 255) / 255;
    readonly Color _allyFillColor = new Color(0, 149, 255, 255) / 255;
    readonly Color _enemyBackColor = new Color(206, 0, 29, 255) / 255;
    readonly Color _enemyFillColor = new Color(249, 42, 52, 255) / 255;

    /// <summary>
    /// Start runs before the object's first frame, so a SetActiveBonuses call made earlier is
    /// overwritten with an empty fill.
    /// </summary>
    void Start()
    {
        _fill.fillAmount = 0;
    }

    public void SetupAlly()
    {
        _backGround.color = _allyBackColor;
        _fill.color = _allyFillColor;
    }

    public void SetupEnemy()
    {
        _backGround.color = _enemyBackColor;
        _fill.color = _enemyFillColor;
    }

    public void SetActiveBonuses(int bonus)
    {
        switch (bonus)
        {
            case 0:
                _fill.fillAmount = BONUS_FILL_0;
                break;
            case 1:
                _fill.fillAmount = BONUS_FILL_1;
                break;
            case 2:
                _fill.fillAmount = BONUS_FILL_2;
                break;
            case 3:
                _fill.fillAmount = BONUS_FILL_3;
                break;
            // Counts outside 0–3 are logged and leave the current fill unchanged.
            default:
                Log.e("Wrong Roshan count " + bonus);
                break;
        }
    }	
}
