namespace fenravio.Models.Remote
{
    /// <summary>
    /// The alert dialogs of the app. A row of the "Alerts" Parse class names its member in its
    /// Type field, so the names must not change.
    /// </summary>
    public enum AlertType
    {
        Maintenance_Alert,
        First_Time_User_Internet_Alert,
        Update_Alert,
        ExitAppAlert,
        Connection_Alert,
        Restart_App_Alert,
        PasswordReset_Succesfully_Alert,
        PasswordReset_WrongEmail_Alert,
        Search_NotFound_Alert,
        TobaccoCategory_Enter,
        Category_QuantityCanDiffer_Enter,
        Cart_EmptyBasket,
        Cart_NeedLogin,
        Cart_MissingAddress,
        Cart_Remove_Confirmation,
        Select_Branch_Alert,
        Address_Add_Fail,
        Address_Update_Same,
        Address_Add_Success,
        Suggestion_SendedSuccesfully_Alert,
        Complaint_SentSuccesully_Alert,
        Feedback_Alert,
        Stamp_NotSelected,
        Stamp_WrongPin
    }
}
