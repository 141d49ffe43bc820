namespace fenravio.Common.Objects
{
    /// <summary>
    /// A loyalty reward: Name costs Points.
    /// </summary>
    public class Reward
    {
        public string Name { get; set; }
        public int Points { get; set; }
    }
}
