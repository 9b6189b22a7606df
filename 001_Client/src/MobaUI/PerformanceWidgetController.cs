/*
 * Samples FPS through the Director scheduler into a Dashboard. In debug mode it also rebuilds,
 * once per interval, a text of dashboard and network statistics shown in the widget label.
 * StartMeasure schedules the callbacks and StopMeasure removes them. The show and hide hooks set a
 * flag that skips the text rebuild while the window is hidden, but FPS sampling continues.
 */
using System.Text;
using Client;
using Client.Battle;
using Network.Client;
using UISystem;

/// <summary>
/// A bare view whose only member is the label the controller writes into.
/// </summary>
public class PerformanceWidgetView : View
{
    public UnityEngine.UI.Text lblOutput;
}

namespace MobaUI
{
    public class PerformanceWidgetController : BaseWindowController
    {
        /// <summary>
        /// Interval passed to the scheduler for the debug text refresh, while FPS sampling is
        /// scheduled with 0.
        /// </summary>
        private const float UPDATE_INTERVAL = 1f;

        private FPSPerformanceObserver _fpsPerformanceObserver;
        private NetworkPerformanceObserver _networkPerformanceObserver;

        private StringBuilder _builder;
        private bool _isDebug;
        private bool _isViewEnabled;

        private Dashboard _dashBoard;
        private PerformanceWidgetView _localView;

        public PerformanceWidgetController(UIData data, UISystem.Constants.WindowType type, bool isDebug)
            : base(data, type)
        {
            _dashBoard = new Dashboard();
            _localView = View as PerformanceWidgetView;
            _builder = new StringBuilder();
            _isDebug = isDebug;
            _fpsPerformanceObserver = new FPSPerformanceObserver();
            _networkPerformanceObserver = new NetworkPerformanceObserver();
        }

        /// <summary>
        /// Write-only; the provider goes straight to the network observer that supplies the network
        /// statistics text.
        /// </summary>
        public INetworkStatDataProvider NetworkStatDataProvider
        {
            set
            {
                _networkPerformanceObserver.NetworkStatDataProvider = value;
            }
        }

        public Shared.Battle.IDashboard Dashboard
        {
            get
            {
                return _dashBoard;
            }
        }

        public void StartMeasure()
        {
            // FPS sampling is always scheduled, but the text refresh only in debug mode.
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(UpdateFPS, 0f);

            if (_isDebug)
            {
                MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Update, UPDATE_INTERVAL);
            }
        }

        public void StopMeasure()
        {
            // Both callbacks are unscheduled whether or not debug mode scheduled Update.
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(UpdateFPS);
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(Update);
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            _isViewEnabled = true;
        }

        public override void OnWindowWillHide()
        {
            _isViewEnabled = false;
            base.OnWindowWillHide();
        }

        private void UpdateFPS()
        {
            _fpsPerformanceObserver.fpsCounter.Update();
            Dashboard.AvgParam("FPS", _fpsPerformanceObserver.fpsCounter.fps);

            // Min and max are only recorded when the counter allows it, and the value is truncated
            // to an int.
            if (_fpsPerformanceObserver.fpsCounter.canUpdateMinMax)
            {
                Dashboard.MinMaxParam("MinMax.FPS", (int)_fpsPerformanceObserver.fpsCounter.fps);
            }
        }

        private void Update()
        {
            if (_isViewEnabled)
            {
                // One builder is cleared and reused on each refresh. Dashboard text comes first,
                // then network text.
                _builder.Remove(0, _builder.Length);
                _dashBoard.CollectData(ref _builder);
                _networkPerformanceObserver.CollectData(ref _builder);
                _localView.lblOutput.text = _builder.ToString();
            }
        }
    }
}
