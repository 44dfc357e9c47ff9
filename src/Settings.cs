namespace SpookySaver {
internal class Settings {
    /// <summary>
    /// Spacing factor for every scene's figures: above 1 fewer, larger figures; below 1 more.
    /// </summary>
    public float DensityScale = 1f;
    /// <summary>
    /// Length of each of the three scenes, including its 4.5 s blend into the next.
    /// </summary>
    public float SceneSeconds = 20f;
}
}
