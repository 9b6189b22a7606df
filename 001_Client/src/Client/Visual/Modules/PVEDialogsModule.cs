/*
 * Steps a PVEDialog one item per click: ShowDialog starts at the first item, each view click
 * advances the index, and updateView either shows the current and previous items or, past the end,
 * hides the window. The constructor hides the window at once and subscribes to the view's clicks.
 * When a dialog runs out, its ID is reported once through OnDialogHidden.
 */
using UISystem;
using Shared.Battle;
using static Shared.Battle.Common;

namespace Client.Visual.Modules
{
	public class PVEDialogsModule : BaseWindowController
	{
		public delegate void DialogHidden(string dialogID);
		public DialogHidden OnDialogHidden;

		public Descriptions Descriptions;
		public short ControlledUnitDescriptionId;

		private PVEDialog currentDialog;
		private int currentItemIndex;

		PVEDialogView View { get { return base.View as PVEDialogView; } }

		public PVEDialogsModule()
			: base(null, UISystem.Constants.WindowType.PVEDialog)
		{
			MonoSingleton<WindowsPool>.Instance.HideWindow(this);
			View.OnDialogClicked += onDialogClicked;
		}

		void onDialogClicked(PVEDialogView v)
		{
			// Reaching the end is handled by updateView, which hides the window once the index
			// passes the last item.
			currentItemIndex++;
			updateView();
		}

		public override string GetPathToView()
		{
			return "Assets/_DATA/GUI/windows/4_10_pve_dialogue/GUI_4_10_PVE_dialogue.prefab";
		}

		public void ShowDialog(PVEDialog dialog)
		{
			currentDialog = dialog;
			currentItemIndex = 0;
			updateView();
		}

		void updateView()
		{
			// A null ID means no dialog is active; an index past the end means it is finished. For
			// example, with 3 items the third click sets the index to 3 and takes the hide branch.
			if (currentDialog.ID != null && currentDialog.Items.Length > currentItemIndex)
			{
				
				var currentItem = currentDialog.Items [currentItemIndex];

				// The first item has no real predecessor, so a default item stands in as the
				// previous line.
				var prevItem = currentItemIndex > 0 ? currentDialog.Items [currentItemIndex - 1] : new PVEDialogItem	();
				// override texts

				if (currentItem.ControlledUnit) 
				{
					var controlledDesc = Descriptions.GetUnitDescription (ControlledUnitDescriptionId);

					currentItem.CharacterName = controlledDesc.DisplayName;
					currentItem.ImagePath = controlledDesc.GetSkinData(Shared.Battle.Common.UnitSkinDataKind.IconFullPortrait, 0);
				}

				if (prevItem.ControlledUnit) 
				{
					var controlledDesc = Descriptions.GetUnitDescription (ControlledUnitDescriptionId);

					prevItem.CharacterName = controlledDesc.DisplayName;
					prevItem.ImagePath = controlledDesc.GetSkinData(Shared.Battle.Common.UnitSkinDataKind.IconFullPortrait, 0);
				}
				View.SetItems (prevItem, currentItem);
				MonoSingleton<WindowsPool>.Instance.ShowWindow(this, UISystem.Constants.WindowsPriority.Blocker);
			}
			else
			{
				// The finished dialog is replaced after its ID is reported, so the hide event is
				// not raised again for it.
				if (currentDialog.ID != null)
				{
					if(OnDialogHidden!=null)
						OnDialogHidden(currentDialog.ID);

					currentDialog = new PVEDialog();
				}
				MonoSingleton<WindowsPool>.Instance.HideWindow(this);
			}
		}
	}
}
