/*
 * Edits a delivery address through four cascading pickers (state, area, building, branch), with
 * each choice filtering the next picker's list from the shared model lists. The constructor fills
 * the pickers, either from an existing address or with default lists, and only then attaches the
 * change handlers. After that, each handler reloads the list below it, enables that picker and
 * disables the pickers further down until a choice is made there.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Xamarin.Forms;

using fenravio.Common;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using fenravio.Common.CustomRenderers;

namespace fenravio.Location
{
    public partial class EditAddressLayout : AbsoluteLayout
	{
        /// <summary>
        /// Exposes the XAML pickers and entry so code outside this layout can read the user's
        /// choices.
        /// </summary>
        public CustomPicker AreaPickerProp => AreaPicker;
        public CustomPicker StatePickerProp => StatePicker;
		public CustomPicker BuildingPickerProp => BuildingPicker;
		public CustomPicker BranchPickerProp => BranchPicker;
		public Entry ApartmentEntryProp => ApartmenEntry;
        public List<StateClass> States { get; set; } = new List<StateClass>();

		public List<AreaClass> Areas { get; set; } = new List<AreaClass>();

		public List<BuildingClass> Buildings { get; set; } = new List<BuildingClass>();

		public List<Branch> Branches { get; set; } = new List<Branch>();

		public AddressClass AddressClass { get; set; }
        
		public EditAddressLayout(AddressClass addressClass)
		{
            AddressClass = addressClass;
            States = StateModel.StateList;
            // Must run before FillInitialValues, because that method writes to the named controls
            // this call creates.
            InitializeComponent ();
            FillInitialValues();
            BindingContext = this;
            // Handlers are attached after the initial fill, so setting SelectedItem during the
            // fill does not trigger the cascade and reset or disable pickers.
            StatePicker.SelectedIndexChanged += StatePicker_OnSelectedIndexChanged;
            AreaPicker.SelectedIndexChanged += AreaPicker_OnSelectedIndexChanged;
            BuildingPicker.SelectedIndexChanged += BuildingPicker_OnSelectedIndexChanged;
        }

        private void FillInitialValues()
        {
            if (AddressClass != null)
            {
                ApartmenEntry.Text = AddressClass.ApartmentNumber;

                // Walks up from the saved building to its area and state, then fills the pickers
                // from the bottom up. This expects all three to be present in the model lists.
                var currentBuilding = BuildingModel.BuildingList.Find(x=>x.objectId == AddressClass.BuildingId);
                var currentArea = AreaModel.AreaList.Find(x => x.objectId == currentBuilding.AreaId);
                var currentState = StateModel.StateList.Find(x => x.objectId == currentArea.StateId);

				Branches = BranchHelper.GetServingBranches(currentBuilding.objectId);
				BranchPicker.ItemsSource = Branches;
				// Preselects the first serving branch, or nothing when the building has none.
				BranchPicker.SelectedItem = Branches.Any() ? Branches[0] : null;

				Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == currentArea.objectId).ToList();
                BuildingPicker.ItemsSource = Buildings;
                BuildingPicker.SelectedItem = Buildings.Find(x=>x.objectId == currentBuilding.objectId);

                Areas = AreaModel.AreaList.Where(x => x.StateId == currentState.objectId).ToList();
                AreaPicker.ItemsSource = Areas;
                AreaPicker.SelectedItem = Areas.Find(x=>x.objectId == currentArea.objectId);

                States = StateModel.StateList;
                StatePicker.ItemsSource = States;
                StatePicker.SelectedItem = States.Find(x=>x.objectId == currentState.objectId);
            }
            else
            {
				// With no address, the first state's areas, that area's buildings and that
				// building's branches are loaded, but the lower pickers stay disabled and nothing
				// is selected.
				States = StateModel.StateList;
				StatePicker.ItemsSource = States;
                if (States.Any())
                {
					Areas = AreaModel.AreaList.Where(x => x.StateId == States[0].objectId).ToList();
					AreaPicker.ItemsSource = Areas;
					AreaPicker.IsEnabled = false;

                    if (Areas.Any())
                    {
						Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == Areas[0].objectId).ToList();
						BuildingPicker.ItemsSource = Buildings;
						BuildingPicker.IsEnabled = false;
						if (Buildings.Any())
						{
							Branches = BranchHelper.GetServingBranches(Buildings[0].objectId);
							BranchPicker.ItemsSource = Branches;
							BranchPicker.IsEnabled = false;
						}
					}
                }
            }

        }

        void StatePicker_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing the state clears the area selection, which in turn runs the area handler
            // and clears the building.
            if (StatePicker.SelectedIndex == -1)
            {
                AreaPicker.SelectedItem = null;
                return;
            }
            else
			{
				// The selected index can be used on States directly because States is this
				// picker's ItemsSource. The area and building handlers rely on the same match with
				// their own lists.
				Areas = AreaModel.AreaList.Where(x => x.StateId == States[StatePicker.SelectedIndex].objectId).ToList();
				AreaPicker.ItemsSource = Areas;
				AreaPicker.IsEnabled = true;
                // Building and branch stay disabled until an area is picked, since their lists
                // still belong to the previous area.
                BuildingPicker.IsEnabled = false;
                BranchPicker.IsEnabled = false;
            }
        }

        void AreaPicker_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (AreaPicker.SelectedIndex == -1)
            {   
                BuildingPicker.SelectedItem = null;
                return ;
            }
            else
            {
                Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == Areas[AreaPicker.SelectedIndex].objectId).ToList();
                BuildingPicker.ItemsSource = Buildings;
                BuildingPicker.IsEnabled = true;
                BranchPicker.IsEnabled = false;
            }
        }

		void BuildingPicker_OnSelectedIndexChanged(object sender, EventArgs e)
		{
			if (BuildingPicker.SelectedIndex == -1)
			{
				BranchPicker.SelectedItem = null;
				return;
			}
			else
            {
                Branches = BranchHelper.GetServingBranches(Buildings[BuildingPicker.SelectedIndex].objectId);
				BranchPicker.ItemsSource = Branches;
				BranchPicker.IsEnabled = true;
                // The branch picker is shown only when there is a real choice. For example, with
                // one branch it is hidden and that branch is selected; with none it is hidden and
                // the selection is null.
                if (Branches.Count > 1)
                {
                    BranchPicker.IsVisible = true;
				}
				else
				{
					BranchPicker.IsVisible = false;
					BranchPicker.SelectedItem = Branches.Any() ? Branches[0]: null;
                }
			}
		}
    }
}
