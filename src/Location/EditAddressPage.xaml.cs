/*
 * Runs a form for adding or editing a delivery address, in which the user picks a city, then an
 * area, then a building, and finally a serving branch, and also enters a villa or apartment number
 * and an optional note. Each pick comes back from a selection popup through OnItemSelected, which
 * calls SetStateView, SetAreaView or SetBuildingView to rebuild the next list down and to clear
 * every lower selection. When editing, FillInitialValues rebuilds the lists and selections from
 * the saved building. When the user confirms, the input is checked, an AddressClass is sent or
 * updated remotely and made active, the user's active branch and cart are refreshed if the branch
 * changed, and the app moves to another page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using Microsoft.AppCenter.Analytics;
using fenravio.Common;
using fenravio.Common.Objects;
using Parse;
using fenravio.Models.Local;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.Models.Remote;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Services;
using Application = Xamarin.Forms.Application;

namespace fenravio.Location
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAddressPage : ContentPage, IPopUpInteractor
    {
        /// <summary>
        /// The address being edited, or null when a new one is being created; ConfirmButton_Clicked
        /// uses this to choose between a send and an update.
        /// </summary>
        public AddressClass AddressClass { get; set; }

        /// <summary>
        /// Each list is narrowed by the choice one level up: areas by StateId, buildings by AreaId
        /// and IsCluster, and branches by what BranchHelper.GetServingBranches returns for the
        /// building's objectId.
        /// </summary>
        public List<StateClass> States { get; set; } = new List<StateClass>();
        public List<AreaClass> Areas { get; set; } = new List<AreaClass>();
        public List<BuildingClass> Buildings { get; set; } = new List<BuildingClass>();
        public List<Branch> Branches { get; set; } = new List<Branch>();

        /// <summary>
        /// The current choice at each level; ConfirmButton_Clicked refuses to save unless all four
        /// are set.
        /// </summary>
        BuildingClass SelectedBuilding { get; set; }
        AreaClass SelectedArea { get; set; }
        StateClass SelectedState { get; set; }
        Branch SelectedBranch { get; set; }

        /// <summary>
        /// Changed between building and villa wording by Villa_Tapped and Apartment_Tapped.
        /// </summary>
        string BuildingPopUpTitle = "Select Building";

        /// <summary>
        /// These are label placeholders shown while a level has no choice; selectVillaTxt takes the
        /// place of selectBuildingTxt in villa mode.
        /// </summary>
        string selectBuildingTxt = "Building Name";
        string selectVillaTxt = "Street / Cluster";

        string selectAreaTxt = "Neighbourhood / Area";
        string selectStateTxt = "City";
        string selectBranchTxt = "Branch";

        int visibleIndex = 0;
        /// <summary>
        /// True when the building list shows only cluster (villa) buildings; SetAreaView and both
        /// toggles filter buildings with IsCluster == this value.
        /// </summary>
        bool _isVillaSelected = false;

        /// <summary>
        /// Each dialog field holds the last popup of its kind opened by the matching tap handler.
        /// </summary>
        GeneralItemSelectionPopUpView StateDialog;

        GeneralItemSelectionPopUpView AreaDialog;

        GeneralItemSelectionPopUpView BuildingDialog;

        GeneralItemSelectionPopUpView BranchDialog;

        #region constructors
        /// <summary>
        /// backButtonEnabled shows the back and cancel buttons, and after a successful save it also
        /// decides the destination, because ConfirmButton_Clicked reads BackButtonLayout.IsVisible.
        /// InitializeComponent has to run before FillInitialValues, since that method writes to the
        /// named controls.
        /// </summary>
        public EditAddressPage(bool backButtonEnabled = false, AddressClass addressClass = null)
        {
            AddressClass = addressClass;
            States = StateModel.StateList;

            InitializeComponent();
            BindingContext = this;

            FillInitialValues();

            // For a new address, SetStateView selects the city automatically when exactly one
            // exists; otherwise it waits for the user.
            if (AddressClass == null)
            {
                SetStateView();
            }

            BackButtonLayout.IsVisible = backButtonEnabled;
            CancelButton.IsVisible = backButtonEnabled;
        }
        #endregion

        #region helpers
        /// <summary>
        /// In edit mode it walks up from the saved building to its area and city, then rebuilds
        /// each list and selection from the top down. In new-address mode it fills the lists from
        /// the first city and the first area, disables the lower pickers and stops at the first
        /// list that is empty.
        /// </summary>
        private void FillInitialValues()
        {
            if (AddressClass != null)
            {
                ApartmenEntry.Text = AddressClass.ApartmentNumber;
                // The chain runs from AddressClass.BuildingId to the building, then through the
                // building's AreaId to the area and through the area's StateId to the city, all
                // read from the global model lists.
                BuildingClass currentBuilding = BuildingModel.BuildingList.Find(x => x?.objectId == AddressClass.BuildingId);
                AreaClass currentArea = AreaModel.AreaList.Find(x => x?.objectId == currentBuilding.AreaId);
                StateClass currentState = StateModel.StateList.Find(x => x?.objectId == currentArea.StateId);

				Branches = BranchHelper.GetServingBranches(currentBuilding.objectId);

                // Keeps the user's current active branch if it serves this building, matched by
                // name. Otherwise it falls back to the first serving branch, or to none when no
                // branch serves the building now.
                SelectedBranch = Branches?.Find(x => x?.Name == BranchHelper.GetBranch(UserClassFunctions.GetUser().ActiveBranch)?.Name);
                if (SelectedBranch == null)
                {
                    SelectedBranch = Branches.FirstOrDefault();
                }

				SelectBranchLabel.Text = SelectedBranch?.Name ?? selectBranchTxt;

                // These are all buildings in the saved area. The next block narrows them to the
                // same villa or apartment kind as the saved building.
                Buildings = BuildingModel.BuildingList?.Where(x => x?.AreaId == currentArea.objectId)?.ToList();

                BuildingClass savedBuilding = Buildings?.Find(x => x?.objectId == currentBuilding.objectId);
				SelectedBuilding = savedBuilding;
                // A saved cluster building puts the page in villa mode, which sets the radio
                // images, label text and placeholder and leaves only cluster buildings, so the
                // popup matches the mode.
                if (savedBuilding != null && savedBuilding.IsCluster)
				{
                    VillaImg.Source = "registerp_fullellipse.png";
                    ApartmentImg.Source = "registerp_emptyellipse.png";
					SelectBuildingLabel.Text = selectVillaTxt;
                    ApartmenEntry.Placeholder = "Villa Number";

                    Buildings = Buildings?.Where(x => x.IsCluster)?.ToList();
						_isVillaSelected = true;

                }
                else
                {
                    VillaImg.Source = "registerp_emptyellipse.png";
                    ApartmentImg.Source = "registerp_fullellipse.png";
					SelectBuildingLabel.Text = selectBuildingTxt;
                    ApartmenEntry.Placeholder = "Apartment Number";
					Buildings = Buildings?.Where(x => x?.IsCluster == false)?.ToList();
						_isVillaSelected = false;
                }


                // The label ends up with the saved building's name, which replaces the mode text
                // set just above.
                SelectedBuilding = savedBuilding;
                SelectBuildingLabel.Text = SelectedBuilding.BuildingName;

                // Only areas of the saved city are offered, and the saved area is selected from
                // that list.
                Areas = AreaModel.AreaList?.Where(x => x?.StateId == currentState.objectId)?.ToList(); ;
                SelectedArea = Areas.Find(x => x?.objectId == currentArea.objectId);
				SelectAreaLabel.Text = SelectedArea.AreaName;

                States = StateModel.StateList;
                SelectedState = States?.Find(x => x?.objectId == currentState.objectId);
                SelectStateLabel.Text = SelectedState.StateName;

                AddressDetail.Text = AddressClass.Note;
            }
            else
            {
				States = StateModel.StateList;
                if (!States.Any())
					return;
				Areas = AreaModel.AreaList?.Where(x => x?.StateId == States[0].objectId)?.ToList();
                // The pickers stay disabled until a choice is made at the level above;
                // SetStateView, SetAreaView and SetBuildingView enable them.
                SelectArea_AbsLayout.IsEnabled = false;
                if (!Areas.Any())
					return;
				Buildings = BuildingModel.BuildingList?.Where(x => x?.AreaId == Areas[0]?.objectId && x.IsCluster)?.ToList();
                SelectBuilding_AbsLayout.IsEnabled = false;
                if (!Buildings.Any())
					return;
				Branches = BranchHelper.GetServingBranches(Buildings[0]?.objectId);
                SelectBranch_AbsLayout.IsEnabled = false;
                if (!Branches.Any())
					return;
				// This is reached only when the city, area, building and branch lists are all
				// non-empty.
				ResetAllCollectionSelections();
            }
        }

        /// <summary>
        /// Clears the IsSelected flag on the first flagged item in each of the four lists so that
        /// popups open with nothing marked. Only one item per list is cleared.
        /// </summary>
        private void ResetAllCollectionSelections()
        {
			StateClass selectedState = States.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedState != null)
			{
				selectedState.IsSelected = false;
			}

			AreaClass selectedArea = Areas.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedArea != null)
			{
				selectedArea.IsSelected = false;
			}

			BuildingClass selectedBuilding = Buildings.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBuilding != null)
			{
				selectedBuilding.IsSelected = false;
			}

			Branch selectedBranch = Branches.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBranch != null)
			{
				selectedBranch.IsSelected = false;
			}
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Shows the loading indicator first, and every early return hides it again before showing
        /// an alert.
        /// </summary>
        private async void ConfirmButton_Clicked(object sender, EventArgs e)
        {
            MyDevice.rootPage.ShowLoading();
            // All four levels and the apartment or villa number are required, and a number that is
            // only whitespace counts as missing.
            if (SelectedState == null || SelectedArea == null || SelectedBuilding == null || SelectedBranch == null || string.IsNullOrWhiteSpace(ApartmenEntry.Text))
            {
                MyDevice.rootPage.HideLoading();
                AlertClass alert = AlertModel.GetAlert(AlertType.Address_Add_Fail);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }
            // When editing, a save with the same apartment, building, branch and note is refused.
            // Area and city follow from the building, so they need no check of their own.
            if (AddressClass != null)
            {
                if (ApartmenEntry.Text == AddressClass.ApartmentNumber && SelectedBuilding.objectId == AddressClass.BuildingId)
                {
                    if (SelectedBranch.ID == AddressClass.BranchId && AddressDetail.Text == AddressClass.Note)
                    {
                        MyDevice.rootPage.HideLoading();
                        AlertClass alert = AlertModel.GetAlert(AlertType.Address_Update_Same);
                        await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                        return;
                    }

                }
            }
            // A building named "OTHER" needs a note. A note that still equals the placeholder text
            // is also rejected. The title and OK text come from the Address_Update_Same alert, but
            // the message is written here.
            if ((SelectedBuilding?.BuildingName == "OTHER" && string.IsNullOrWhiteSpace(AddressDetail.Text)) || AddressDetail.Text == "Full address(Street/ Floor/ Landmark)")
            {
                MyDevice.rootPage.HideLoading();
                AlertClass alert = AlertModel.GetAlert(AlertType.Address_Update_Same);
                await DisplayAlert(alert.Title, "The Full address(Street/ Floor/ Landmark) is mandatory. Kindly fill it.", alert.OkText);
                return;
            }

            AddressClass newAddress = new AddressClass();

            // Name, surname and phone come from the Parse current user. Address holds the area
            // name and AddressDescription holds the building name.
            newAddress.Name = ParseUser.CurrentUser.Get<string>("FirstName");
            newAddress.Surname = ParseUser.CurrentUser.Get<string>("LastName");
            newAddress.PhoneNumber = ParseUser.CurrentUser.Get<string>("PhoneNumber");
            newAddress.Address = SelectedArea?.AreaName;
            newAddress.AddressDescription = SelectedBuilding?.BuildingName;
            //AddressLine3 holds the apartment number
            newAddress.AddressLine3 = ApartmenEntry.Text;
            newAddress.Note = AddressDetail.Text;
            newAddress.BuildingId = SelectedBuilding.objectId;
            newAddress.UserID = ParseUser.CurrentUser.ObjectId;
            // The address is built inactive. AddressClassFunctions.MakeActive is called only after
            // the remote send or update succeeds.
            newAddress.IsActive = false;
            newAddress.ApartmentNumber = ApartmenEntry.Text;
            if (Branches != null && Branches.Count() > 0)
            {
                newAddress.BranchId = SelectedBranch.ID;
            }
            else
            {
                newAddress.BranchId = null;
            }

            if (AddressClass == null)
            {
                var success = await AddressModel.SendAddressToRemote(newAddress);
                if (!success)
                {
                    MyDevice.rootPage.HideLoading();
                    AlertClass alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                    return;
                }
                // AddressClass is assigned only once the send succeeded, so a retry after a failed
                // send creates the address again.
                AddressClass = newAddress;
            }
            else
            {
                // Copying the existing Id makes UpdateAddress act on the stored record instead of
                // creating a new one.
                newAddress.Id = AddressClass.Id;
                var success = await AddressModel.UpdateAddress(newAddress);
                if (!success)
                {
                    MyDevice.rootPage.HideLoading();
                    AlertClass alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                    return;
                }
            }

            AddressClassFunctions.MakeActive(newAddress);

            // Only when the chosen branch differs from the user's active branch is the new branch
            // stored, the product branch info repopulated and the cart reinitialized.
            if (SelectedBranch.ID != UserClassFunctions.GetActiveBranchFromUser())
            {
                UserClassFunctions.AddActiveBranchToUser(SelectedBranch.ID);
                ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);
				Cart.Initialize();
			}


            MyDevice.rootPage.HideLoading();
            Analytics.TrackEvent("AddressPage", new Dictionary<string, string> { { "Area", SelectedArea?.AreaName }, { "Building", SelectedBuilding?.BuildingName }, { "Branch", SelectedBranch.ID.ToString() } });
            AlertClass alertClass = AlertModel.GetAlert(AlertType.Address_Add_Success);
            await DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
            // BackButtonLayout.IsVisible reflects the constructor's backButtonEnabled, so a page
            // opened with a back button returns to settings and any other opening goes to
            // categories.
            if (BackButtonLayout.IsVisible)
            {
                MyDevice.rootPage.LoadSettingsPage();
            }
            else
            {
                MyDevice.rootPage.LoadCategoriesPage();
            }
        }
        /// <summary>
        /// With no city chosen and more than one available, it only clears the area and returns.
        /// With exactly one city it selects that one. Example: with States = [A], SelectedState
        /// becomes A and its name fills the label. It then rebuilds Areas for the city, enables the
        /// area picker and clears the area, building and branch, putting their placeholders back.
        /// </summary>
        private void SetStateView()
        {
            if (SelectedState == null && States.Count > 1)
            {
                SelectedArea = null;
                return;
            }

            if (SelectedState == null && States.Count == 1)
            {
                SelectedState = States[0];
                SelectStateLabel.Text = SelectedState.StateName;
            }
            Areas = AreaModel.AreaList?.Where(x => x.StateId == SelectedState.objectId)?.ToList(); ;
            SelectArea_AbsLayout.IsEnabled = true;
			SelectAreaLabel.Text = selectAreaTxt;
			SelectedArea = null;

            SelectBuilding_AbsLayout.IsEnabled = false;
			SelectBuildingLabel.Text = selectBuildingTxt;
			SelectedBuilding = null;

			SelectBranch_AbsLayout.IsEnabled = false;
			SelectBranchLabel.Text = selectBranchTxt;
			SelectedBranch = null;

			// Areas is the freshly built list here, but Buildings and Branches are still the lists
			// from the earlier choice, and their flags are cleared all the same.
			AreaClass selectedArea = Areas.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedArea != null)
			{
				selectedArea.IsSelected = false;
			}

			BuildingClass selectedBuilding = Buildings.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBuilding != null)
			{
				selectedBuilding.IsSelected = false;
			}

			Branch selectedBranch = Branches.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBranch != null)
			{
				selectedBranch.IsSelected = false;
			}
        }

        /// <summary>
        /// A null area only clears the building. Otherwise it rebuilds Buildings for the area in
        /// the current villa or apartment mode, enables the building picker, resets the building
        /// label to the mode's text, and clears and disables the branch.
        /// </summary>
        private void SetAreaView()
        {
			if (SelectedArea == null)
            {
                SelectedBuilding = null;
                return;
            }
            Buildings = BuildingModel.BuildingList?.Where(x => x.AreaId == SelectedArea?.objectId && x.IsCluster == _isVillaSelected)?.ToList();
            SelectBuilding_AbsLayout.IsEnabled = true;

            if (_isVillaSelected)
            {
                SelectBuildingLabel.Text = selectVillaTxt;
            }
            else
            {
                SelectBuildingLabel.Text = selectBuildingTxt;
            }
            SelectedBuilding = null;

			SelectBranch_AbsLayout.IsEnabled = false;
			SelectBranchLabel.Text = selectBranchTxt;
			SelectedBranch = null;

			BuildingClass selectedBuilding = Buildings.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBuilding != null)
			{
				selectedBuilding.IsSelected = false;
			}

			Branch selectedBranch = Branches.FirstOrDefault((arg) => arg.IsSelected);
			if (selectedBranch != null)
			{
				selectedBranch.IsSelected = false;
			}
        }
        /// <summary>
        /// Serving branches are loaded only when the chosen building is in the current Buildings
        /// list; otherwise Branches keeps its previous contents. Exactly one serving branch is
        /// selected automatically, since Count &gt; 0 &amp;&amp; Count &lt; 2 means a count of 1.
        /// </summary>
        private void SetBuildingView()
        {
            if (SelectedBuilding == null)
            {
                SelectedBranch = null;
                return;
            }
            if (Buildings.Contains(SelectedBuilding))
            {
                Branches = BranchHelper.GetServingBranches(SelectedBuilding?.objectId);
                if (Branches.Count > 0 && Branches.Count < 2)
                {
                    SelectedBranch = Branches[0];
                    SelectBranchLabel.Text = SelectedBranch.Name;
                }
            }
			// The branch picker is enabled even when no branch serves the building, and the count
			// check below repeats the single-branch selection.
			SelectBranch_AbsLayout.IsEnabled = true;
            if (Branches?.Count == 1)
            {
                SelectBranchLabel.Text = Branches[0].Name;
                SelectedBranch = Branches[0];
            }

            Branch selectedBranch = Branches.FirstOrDefault(arg => arg.IsSelected);
            if (selectedBranch != null)
            {
                selectedBranch.IsSelected = false;
            }
        }
        #endregion

        /// <summary>
        /// Popups call this through IPopUpInteractor. It dispatches on the runtime type of the
        /// item. A building, area or city starts the reset of the levels below it, while a branch
        /// is the last level and only updates its label.
        /// </summary>
        public void OnItemSelected(GeneralPopUpItemModel selectedItem)
        {
            if (selectedItem is BuildingClass)
            {
                SelectedBuilding = (BuildingClass)selectedItem;
                SelectBuildingLabel.Text = SelectedBuilding.BuildingName;
                SetBuildingView();
            }
            else if (selectedItem is AreaClass)
            {
                SelectedArea = (AreaClass)selectedItem;
                SelectAreaLabel.Text = SelectedArea.AreaName;
                SetAreaView();
            }
            else if (selectedItem is StateClass)
            {
                SelectedState = (StateClass)selectedItem;
                SelectStateLabel.Text = SelectedState.StateName;
                SetStateView();
            }
            else if (selectedItem is Branch)
            {
                SelectedBranch = (Branch)selectedItem;
                SelectBranchLabel.Text = SelectedBranch.Name;
            }
        }

        /// <summary>
        /// With only one city a toast is shown instead of a popup. IsAnyAppeared is set before
        /// pushing, and the back and cancel handlers check it. Disabling the layout during the push
        /// blocks a second tap, and ContinueWith hides the loading indicator once the push task
        /// finishes.
        /// </summary>
        private async void StateSelection_Tapped(object sender, EventArgs e)
        {
            if (States?.Count == 1)
            {
                ShowToast("We are only serving one city at the moment.");
                return;
            }
            GeneralItemSelectionPopUpView.IsAnyAppeared = true;
            MyDevice.rootPage.ShowLoading();
            if (SelectState_AbsLayout.IsEnabled)
            {
                SelectState_AbsLayout.IsEnabled = false;
                StateDialog = new GeneralItemSelectionPopUpView(States.Cast<GeneralPopUpItemModel>().ToList(), this, "");
                await PopupNavigation.Instance.PushAsync(StateDialog, animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());
                SelectState_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the city and branch handlers, it has no single-item shortcut, so the popup opens
        /// even for one area.
        /// </summary>
        private async void AreaSelection_Tapped(object sender, EventArgs e)
        {
            GeneralItemSelectionPopUpView.IsAnyAppeared = true;
            MyDevice.rootPage.ShowLoading();
            if (SelectArea_AbsLayout.IsEnabled)
            {
                SelectArea_AbsLayout.IsEnabled = false;
                AreaDialog = new GeneralItemSelectionPopUpView(Areas.Cast<GeneralPopUpItemModel>().ToList(), this, "");
                await PopupNavigation.Instance.PushAsync(AreaDialog, animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());
                SelectArea_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// Like the branch layout's handler, it guards re-entry with the branch layout's IsEnabled
        /// value. It leaves IsAnyAppeared unset and keeps no reference to the dialog it opens.
        /// </summary>
        private async void BranchSelection_Tapped(object sender, EventArgs e)
        {
            if (Branches?.Count == 1)
            {
                ShowToast("Only one branch is serving to this building at the moment.");
                return;
            }
            MyDevice.rootPage.ShowLoading();
            if (SelectBranch_AbsLayout.IsEnabled)
            {
                SelectBranch_AbsLayout.IsEnabled = false;
                await PopupNavigation.Instance.PushAsync(
                    new GeneralItemSelectionPopUpView(Branches.Cast<GeneralPopUpItemModel>().ToList(), this, ""),
                    animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());

                SelectBranch_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// The popup lists Buildings as filtered for the current area and villa or apartment mode.
        /// </summary>
        private async void BuildingSelection_Tapped(object sender, EventArgs e)
        {
            GeneralItemSelectionPopUpView.IsAnyAppeared = true;
            MyDevice.rootPage.ShowLoading();
            if (SelectBuilding_AbsLayout.IsEnabled)
            {
                SelectBuilding_AbsLayout.IsEnabled = false;
                BuildingDialog = new GeneralItemSelectionPopUpView(Buildings.Cast<GeneralPopUpItemModel>().ToList(), this, "");
                await PopupNavigation.Instance.PushAsync(BuildingDialog, animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());
                SelectBuilding_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// A single serving branch gives a toast instead of a popup. Otherwise it follows the same
        /// pattern as the other handlers and keeps the dialog in BranchDialog.
        /// </summary>
        private async void BranchesSelection_Tapped(object sender, EventArgs e)
        {
            if (Branches?.Count == 1)
            {
                ShowToast("Only one branch is serving to this building at the moment.");
                return;
            }
            GeneralItemSelectionPopUpView.IsAnyAppeared = true;
            MyDevice.rootPage.ShowLoading();

            if (SelectBranch_AbsLayout.IsEnabled)
            {
                SelectBranch_AbsLayout.IsEnabled = false;
                BranchDialog = new GeneralItemSelectionPopUpView(Branches.Cast<GeneralPopUpItemModel>().ToList(), this, "");
                await PopupNavigation.Instance.PushAsync(
                    BranchDialog,
                    animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());

                SelectBranch_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows white text for 3000 ms, which is 3 seconds. Any exception from the toast is
        /// reported to App Center Crashes instead of reaching the caller.
        /// </summary>
        private void ShowToast(string message)
        {
            try
            {
                UserDialogs.Instance.Toast(new ToastConfig(message).SetMessageTextColor(System.Drawing.Color.White).SetDuration(3000));
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        void Dispose()
        {
        }

        /// <summary>
        /// Does nothing while IsAnyAppeared is set. Disabling the fields container stops further
        /// input before the page leaves. The app goes back when the parent page is "Settings" and
        /// otherwise replaces the main page with AvailableAddressPage.
        /// </summary>
        void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (GeneralItemSelectionPopUpView.IsAnyAppeared)
            {
                return;
            }
            FieldsContainerAbsoluteLayout.IsEnabled = false;
            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
            {
                MyDevice.rootPage.GoBack(false);
                return;
            }
            Application.Current.MainPage = new AvailableAddressPage();
        }

        /// <summary>
        /// Does nothing when villa mode is already on. The selected building is cleared because it
        /// may be an apartment building, and the list is rebuilt only when an area has been chosen.
        /// </summary>
        private void Villa_Tapped(object sender, EventArgs e)
        {
            if (!_isVillaSelected)
            {
                VillaImg.Source = "registerp_fullellipse.png";
                ApartmentImg.Source = "registerp_emptyellipse.png";
                SelectBuildingLabel.Text = selectVillaTxt;
                SelectedBuilding = null;
                ApartmenEntry.Placeholder = "Villa Number";
                BuildingPopUpTitle = "Select Villa / Cluster";
                _isVillaSelected = true;

                if (SelectedArea != null)
                {
                    // The list is filtered by the selected area and by IsCluster matching the new
                    // mode.
                    Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == SelectedArea?.objectId && x.IsCluster == _isVillaSelected).ToList();
                }
            }
        }

        /// <summary>
        /// Mirrors Villa_Tapped for apartment mode, and also resets selectBuildingTxt before
        /// showing it.
        /// </summary>
        private void Apartment_Tapped(object sender, EventArgs e)
        {
            if (_isVillaSelected)
            {
                VillaImg.Source = "registerp_emptyellipse.png";
                ApartmentImg.Source = "registerp_fullellipse.png";
                ApartmenEntry.Placeholder = "Apartment Number";
                selectBuildingTxt = "Building Name";
                SelectBuildingLabel.Text = selectBuildingTxt;
                SelectedBuilding = null;
                BuildingPopUpTitle = "Select Building";
                _isVillaSelected = false;

                if (SelectedArea != null)
                {
                    Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == SelectedArea?.objectId && x.IsCluster == _isVillaSelected).ToList();
                }
            }
        }

        /// <summary>
        /// Follows the same rules as CancelButton_Clicked.
        /// </summary>
        void BackButton_Tapped(object sender, EventArgs e)
        {
            if (GeneralItemSelectionPopUpView.IsAnyAppeared)
            {
                return;
            }
            FieldsContainerAbsoluteLayout.IsEnabled = false;
            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
            {
                MyDevice.rootPage.GoBack(false);
                return;
            }
            Application.Current.MainPage = new AvailableAddressPage();
        }

        /// <summary>
        /// Returns true on every path, so the system's own back navigation never runs. If the first
        /// popup on the stack closes on a background click, the back press is passed to it, and any
        /// error there is reported to Crashes. Navigation away still follows.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (GeneralItemSelectionPopUpView.IsAnyAppeared)
            {
                return true;
            }
            FieldsContainerAbsoluteLayout.IsEnabled = false;
            try
            {
                if (PopupNavigation.Instance.PopupStack.Any() && PopupNavigation.Instance.PopupStack[0].CloseWhenBackgroundIsClicked)
                {
                    PopupNavigation.Instance.PopupStack[0].SendBackButtonPressed();
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
            {
                MyDevice.rootPage.GoBack(false);
            }
            else
            {
                Application.Current.MainPage = new AvailableAddressPage();
            }
            return true;
        }
    }
}
