namespace F3droid
{
    /// <summary>
    /// Catalog names of the translation file (the Catalog column of android.csv).
    /// </summary>
    public static class TranslationFileNames
    {
        public const string Common = "Common";
        public const string Listening = "Listening";
    }

    /// <summary>
    /// Translation keys, named as in the translation file.
    /// </summary>
    public static class Keys
    {
        public const string OKButton = "OKButton";
        public const string CancelButton = "CancelButton";
        public const string LocationPermissionInfoDialog_Title = "LocationPermissionInfoDialog_Title";
        public const string LocationPermissionInfoDialog_Message = "LocationPermissionInfoDialog_Message";
        public const string SelectDeviceDialog_Title = "SelectDeviceDialog_Title";
        public const string PairingInfoDialog_Title = "PairingInfoDialog_Title";
        public const string PairingInfoDialog_Message = "PairingInfoDialog_Message";
    }
}
