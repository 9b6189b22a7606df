/*
 * Receives ReplayKit widget button clicks and the new values of the microphone and camera toggles.
 */
namespace Client.ReplayKit
{
	public interface IReplayKitWidgetDelegate
	{
		void OnMainButtonClick();
		void OnPlayPauseClick();
		void OnStopClick();
		void OnMicValueChanged(bool value);
		void OnCamValueChanged(bool value);
	}
}
