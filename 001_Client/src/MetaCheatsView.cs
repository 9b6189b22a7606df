/*
 * Runs a cheat panel. Preset buttons found among the children fill the input field with a command,
 * and the send button passes the field's text to OnCheat. Closing removes the button listeners and
 * deactivates the object. OnEnable adds the listeners again, so the panel relies on
 * closeCheatPanel to remove them before the next activation.
 */
using UnityEngine;
using UnityEngine.UI;

using System;

public class MetaCheatsView : MonoBehaviour
{
    public Action<string> OnCheat;

    public Text StatusLabel;

    public Button SendButton;
    public Button CloseCheatView;

    public InputField InputField;

    private void OnEnable()
    {
        SendButton.onClick.AddListener(sendButtonClicked);
        CloseCheatView.onClick.AddListener(closeCheatPanel);

        var fastCheats = GetComponentsInChildren<FastCheat>();
        if(fastCheats != null) {
            foreach (var cheat in fastCheats) {
                // Assigns rather than adds, so this replaces whatever handler a preset had.
                cheat.OnCheat = onFastCheatButtonClicked;
            }
        }
    }

    private void onFastCheatButtonClicked(string cheatID) {
        // Fills the field and focuses it without sending; the user still has to press send.
        InputField.text = fastCheatIDToCheat(cheatID);
        InputField.ActivateInputField();
    }

    private void sendButtonClicked() {
        sendCheat(InputField.text);
    }

    private void closeCheatPanel()
    {
        SendButton.onClick.RemoveListener(sendButtonClicked);
        CloseCheatView.onClick.RemoveListener(closeCheatPanel);
        this.gameObject.SetActive(false);
    }

    private void sendCheat(string s) {
        if (OnCheat != null) {
            OnCheat(s);
        }
    }

    /// <summary>
    /// Known IDs map to fixed commands, and "&lt;heroid&gt;" is left in the text as typed. Any
    /// other ID is just lower-cased, so "Foo" becomes "foo".
    /// </summary>
    private static string fastCheatIDToCheat(string cheatID) {
        if(cheatID == "Gems") {
            return "addgems 100";
        }
        if (cheatID == "Coins") {
            return "addcoins 100";
        }
        if (cheatID == "Rare") {
            return "addrare 100";
        }
        if (cheatID == "Uncom") {
            return "adduncom 100";
        }
        if (cheatID == "Exp") {
            return "addexp <heroid> 100";
        }
        if (cheatID == "Clear Runes") {
            return "runesetclean <heroid>";
        }
		if (cheatID == "SyncPVPWins") {
			return "addbattles sync win 1";
		}
		if (cheatID == "SyncPVPDefeats") {
			return "addbattles sync defeat 1";
		}
		if (cheatID == "SyncPVPLeaves") {
			return "addbattles sync leave 1";
		}
		if (cheatID == "AsyncPVPWins") {
			return "addbattles async win 1";
		}
		if (cheatID == "AsyncPVPDefeats") {
			return "addbattles async defeat 1";
		}
        return cheatID.ToLower();
    }
}
