namespace TubeBase {
  // Enumerations, contants and structures
  public struct LANEstruc {
    public int left_pos;    // start of lane
    public int width;       // width of lane
    /// <summary>
    /// False once the lane has been deleted, per the existing note.
    /// </summary>
    public bool enabled;    // has user deleted?
    public int defect_count;  // Count of defect blobs (occurences)
  }

  /// <summary>
  /// Registration offset of the image in X and Y.
  /// </summary>
  public struct sRegistration {
    public int RegX;
    public int RegY;
    /// <summary>
    /// The registration could not be trusted (e.g. too low a match).
    /// </summary>
    public bool MayBeWrong;

    /// <summary>
    /// No offset.
    /// </summary>
    public static readonly sRegistration Zero = new sRegistration();
  }

} // TubeBase
