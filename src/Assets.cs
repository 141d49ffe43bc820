namespace fenravio
{
    /// <summary>
    /// Names of bundled images, used as nameof(Assets.X) + ".png".
    /// </summary>
    public enum Assets
    {
        Feedback_Angry,
        Feedback_Angry_Selected,
        Feedback_Happy,
        Feedback_Happy_Selected,
        Feedback_Sad,
        Feedback_Sad_Selected
    }
}
