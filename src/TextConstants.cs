/// <summary>
/// Static status strings that LockHolder.StatusText chooses between by lock state.
/// </summary>
internal struct TextConstants {
    public static string LockedText = TextConstants.EmptyStrings.Empty;

    public static string UnlockedText = null;

    public struct EmptyStrings {
        public static readonly string Empty = "";
    }
}
