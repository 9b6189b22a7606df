/*
 * Shows the matchmaking wait popup: a count-up timer driven from Update, the server's average
 * waiting time, and a force start button that only developer builds expose. Show resets the timer
 * and subscribes the button. A click restarts the timer and raises OnForceStartClicked, which the
 * controller listens to. Times are formatted as "MM : SS" through one reused StringBuilder.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UISystem;
using System.Text;

namespace Client.UI
{
    public class GUIMatchMakingView : GUIAlertView
    {
        /// <summary>
        /// Compared against the seconds-within-minute counter in Update, not against the total
        /// elapsed time.
        /// </summary>
        const float FORCE_START_DISABLED_TIME = 20;
        [Header("Matchmaker")]
        [SerializeField]
        private UIButtonView _btnForceStart;

        [SerializeField]
        private TextMeshProUGUI _lblTimer;

        [SerializeField]
        private TextMeshProUGUI _lblAvgWaitingTime;

        private float _time;

        #region //----Externals----
        public Action OnForceStartClicked = delegate { };
        public Action OnBackClicked = delegate { };
        #endregion

        private int _minutes;
        private int _seconds;
        #region //----Privates-----

        /// <summary>
        /// Starts true and is only ever cleared, so the delayed enable in Update happens at most
        /// once per view instance.
        /// </summary>
        private bool _forceDisabled = true;
        #endregion

        private StringBuilder _builder = new StringBuilder();


        public void SetAvgWaitingTime(int seconds)
        {
            // Integer division splits off whole minutes: 135 gives 2 and 15, shown as "02 : 15".
            // Minutes do not roll into hours, so 3725 shows as "62 : 05".
            int min = (seconds / 60 );
            _builder.Remove(0, _builder.Length);
            _builder.AppendFormat("{0:00} : {1:00}", min, seconds - 60 * min);
            _lblAvgWaitingTime.SetText(_builder.ToString());
        }

        #region //----Publics----
        public override void Show(int priority)
        {
            base.Show(priority);
            ResetTimer();
            _btnForceStart.Command.Clicked += HandleForceStartClick;

            // Outside developer builds the button is hidden entirely; in developer builds it is
            // enabled straight away.
            if (!Director.Instance.GameConfig.DevelopersBuild.Get())
            {
               _btnForceStart.gameObject.SetActive(false); 
            }
            else
            {
                _btnForceStart.Enable = true;
            }
        }

        public override void Hide()
        {
            _btnForceStart.Command.Clicked -= HandleForceStartClick;
            base.Hide();
        }

       
        #endregion

        #region //----Privates----
        private void Update()
        {
            _time += Time.deltaTime;

            if (Director.Instance.GameConfig.DevelopersBuild.Get() && _forceDisabled && _seconds > FORCE_START_DISABLED_TIME)
            {
                _btnForceStart.Enable = true;
                _forceDisabled = false;
            }

            // Subtracting 1 instead of zeroing keeps the fractional remainder, so the timer does
            // not drift. At most one second is added per frame, so after a long stall the backlog
            // is worked off over the following frames.
            if (_time > 1)
            {
                _time -= 1;
                _seconds += 1;

                // Carries 60 seconds into a minute, keeping _seconds in the range 0–59.
                if (_seconds > 59)
                {
                    _seconds -= 60;
                    _minutes += 1;
                }

                _builder.Remove(0, _builder.Length);
                _builder.AppendFormat("{0:00} : {1:00}", _minutes, _seconds);
                
                _lblTimer.SetText(_builder.ToString());
            }
        }

        protected override void Reset()
        {
            
        }

        private void HandleForceStartClick(View button)
        {
            ResetTimer();
            OnForceStartClicked();
        }

        private void ResetTimer()
        {
            _time = 0;
            _minutes = 0;
            _seconds = 0;

            _builder.Remove(0, _builder.Length);
            _builder.AppendFormat("{0:00} : {1:00}", _minutes, _seconds);

            _lblTimer.SetText(_builder.ToString());
        }
        #endregion
    }
}
