using System;
using System.Linq;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using FFImageLoading;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;

namespace fenravio.Location
{
    public partial class EditAddressPage : ContentPage, IPopUpInteractor
    {
        /// <summary>
        /// Popup selection callback: the runtime type of the chosen item decides which field and
        /// label it fills. A branch choice only sets the field and label, while the other three
        /// types also refresh their dependent views.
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
                SelectAreaLabel.Text = ((AreaClass)selectedItem).AreaName;
                SetAreaView();
            }
            else if (selectedItem is StateClass)
            {
                SelectedState = (StateClass)selectedItem;
                SelectStateLabel.Text = ((StateClass)selectedItem).StateName;
                SetStateView();
            }
            else if (selectedItem is Branch)
            {
                SelectedBranch = (Branch)selectedItem;
                SelectBranchLabel.Text = SelectedBranch.Name;
            }
        }

        /// <summary>
        /// Handler for the city field. A toast replaces the popup when exactly one city exists. A
        /// null States list skips the toast and fails at the Cast call further down.
        /// </summary>
        private async void StateSelection_Tapped(object sender, EventArgs e)
        {
            if (States?.Count == 1)
            {
                ShowToast("We are only serving one city at the moment.");
                return;
            }
            // The flag is set before the enabled check, so a repeated tap while the field is
            // disabled still marks a popup as shown and still opens the loading indicator.
            GeneralItemSelectionPopUpView.IsAnyAppeared = true;
            MyDevice.rootPage.ShowLoading();
            // The layout's IsEnabled value guards against re-entry. It is cleared before the await
            // and restored afterwards, so a second tap during the push cannot stack another popup.
            if (SelectState_AbsLayout.IsEnabled)
            {
                SelectState_AbsLayout.IsEnabled = false;
                StateDialog = new GeneralItemSelectionPopUpView(States.Cast<GeneralPopUpItemModel>().ToList(), this, "");
                // HideLoading runs in a continuation once the push task completes. Because the
                // continuation is not tied to the UI context, it may run off the main thread.
                await PopupNavigation.Instance.PushAsync(StateDialog, animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());
                SelectState_AbsLayout.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the city and branch handlers, this one shows no toast when only one area exists,
        /// so the popup always opens.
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
        /// This handler checks and toggles the area layout's IsEnabled value, not the branch
        /// layout's. It also leaves IsAnyAppeared unset and keeps no reference to the dialog it
        /// opens.
        /// </summary>
        private async void BranchSelection_Tapped(object sender, EventArgs e)
        {
            if (Branches?.Count == 1)
            {
                ShowToast("Only one branch is serving to this building at the moment.");
                return;
            }
            MyDevice.rootPage.ShowLoading();
            if (SelectArea_AbsLayout.IsEnabled)
            {
                SelectArea_AbsLayout.IsEnabled = false;
                await PopupNavigation.Instance.PushAsync(
                    new GeneralItemSelectionPopUpView(Branches.Cast<GeneralPopUpItemModel>().ToList(), this, ""),
                    animate: true).ContinueWith(arg => MyDevice.rootPage.HideLoading());

                SelectArea_AbsLayout.IsEnabled = true;
            }
        }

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
        /// Branch picker backed by the branch layout. It carries the same single-choice toast as
        /// the other branch handler.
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
        /// Toast failures are reported to AppCenter and swallowed, so a dialog error never reaches
        /// the tap handler.
        /// </summary>
        private void ShowToast(string message)
        {
            try
            {
                // Duration is in milliseconds, so 3000 shows the toast for three seconds.
                var xtime = 3000;
                UserDialogs.Instance.Toast(new ToastConfig(message).SetMessageTextColor(System.Drawing.Color.White).SetDuration(xtime));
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
        /// Cancel and back do nothing while the static IsAnyAppeared flag is set. Clearing the flag
        /// is left to the popup view.
        /// </summary>
        void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (GeneralItemSelectionPopUpView.IsAnyAppeared)
            {
                return;
            }
            // Disabling the fields first stops further taps from landing while the page is being
            // left.
            FieldsContainerAbsoluteLayout.IsEnabled = false;
            // A page opened from Settings returns there. Any other parent replaces the whole
            // MainPage with the saved-address list.
            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
            {
                MyDevice.rootPage.GoBack(false);
                return;
            }
            Application.Current.MainPage = new AvailableAddressPage();
        }

        /// <summary>
        /// Switches the form into villa/cluster mode. It only acts when the mode actually changes,
        /// so a repeated tap keeps the current building list.
        /// </summary>
        private void Villa_Tapped(object sender, EventArgs e)
        {
            if (!_isVillaSelected)
            {
                VillaImg.Source = "registerp_fullellipse.png";
                ApartmentImg.Source = "registerp_emptyellipse.png";
                SelectBuildingLabel.Text = selectVillaTxt;
                ApartmenEntry.Placeholder = "Villa Number";
                BuildingPopUpTitle = "Select Villa / Cluster";
                _isVillaSelected = true;

                if (SelectedArea != null)
                {
                    // The list is filtered by the selected area and by IsCluster matching the new
                    // mode. Where() never returns null, so the ?. and ?? null add nothing.
                    Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == SelectedArea?.objectId && x.IsCluster == _isVillaSelected)?.ToList() ?? null;
                }
            }
        }

        /// <summary>
        /// Mirror of the villa handler. It also rewrites selectBuildingTxt, which the villa handler
        /// leaves alone.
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
                BuildingPopUpTitle = "Select Building";
                _isVillaSelected = false;

                if (SelectedArea != null)
                {
                    Buildings = BuildingModel.BuildingList.Where(x => x.AreaId == SelectedArea?.objectId && x.IsCluster == _isVillaSelected)?.ToList() ?? null;
                }
            }
        }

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
        /// Hardware back. Returning true always consumes the event, so the platform never performs
        /// its own navigation from this page.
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
                // Only the bottom-most popup, at index 0 of the stack, receives the back press,
                // and only when it closes on a background click. Page navigation then proceeds in
                // any case.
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
