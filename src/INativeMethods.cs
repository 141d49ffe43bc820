namespace fenravio
{
    /// <summary>
    /// Platform services of the phone head, reached through DependencyService.
    /// </summary>
    public interface INativeMethods
    {
        void CloseApp();

        string GetVersionCode();

        bool IsKeyboardHidden();
    }
}
