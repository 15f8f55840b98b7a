namespace SignageWin.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SignageWin.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        internal static string Color00 {
            get {
                return ResourceManager.GetString("Color00", resourceCulture);
            }
        }
        internal static string Color01 {
            get {
                return ResourceManager.GetString("Color01", resourceCulture);
            }
        }
        internal static string Color02 {
            get {
                return ResourceManager.GetString("Color02", resourceCulture);
            }
        }
        internal static string Color03 {
            get {
                return ResourceManager.GetString("Color03", resourceCulture);
            }
        }
        internal static string Color64 {
            get {
                return ResourceManager.GetString("Color64", resourceCulture);
            }
        }
        internal static string Color65 {
            get {
                return ResourceManager.GetString("Color65", resourceCulture);
            }
        }
        internal static string Color66 {
            get {
                return ResourceManager.GetString("Color66", resourceCulture);
            }
        }
        internal static string Color67 {
            get {
                return ResourceManager.GetString("Color67", resourceCulture);
            }
        }
        internal static string Color68 {
            get {
                return ResourceManager.GetString("Color68", resourceCulture);
            }
        }
        internal static string Color70 {
            get {
                return ResourceManager.GetString("Color70", resourceCulture);
            }
        }
        internal static string Color71 {
            get {
                return ResourceManager.GetString("Color71", resourceCulture);
            }
        }
        internal static string Color72 {
            get {
                return ResourceManager.GetString("Color72", resourceCulture);
            }
        }
        internal static string Color73 {
            get {
                return ResourceManager.GetString("Color73", resourceCulture);
            }
        }
        internal static string Color74 {
            get {
                return ResourceManager.GetString("Color74", resourceCulture);
            }
        }
        internal static string Color75 {
            get {
                return ResourceManager.GetString("Color75", resourceCulture);
            }
        }
        internal static string Color76 {
            get {
                return ResourceManager.GetString("Color76", resourceCulture);
            }
        }
        internal static string Color77 {
            get {
                return ResourceManager.GetString("Color77", resourceCulture);
            }
        }
        internal static string Color78 {
            get {
                return ResourceManager.GetString("Color78", resourceCulture);
            }
        }
        internal static string Color79 {
            get {
                return ResourceManager.GetString("Color79", resourceCulture);
            }
        }
        internal static string Color80 {
            get {
                return ResourceManager.GetString("Color80", resourceCulture);
            }
        }
        internal static string DefaultProjectorName {
            get {
                return ResourceManager.GetString("DefaultProjectorName", resourceCulture);
            }
        }
        internal static string DefaultStill1Name {
            get {
                return ResourceManager.GetString("DefaultStill1Name", resourceCulture);
            }
        }
        internal static string DefaultStill2Name {
            get {
                return ResourceManager.GetString("DefaultStill2Name", resourceCulture);
            }
        }
        internal static string DoubleLaunchErrorMessage {
            get {
                return ResourceManager.GetString("DoubleLaunchErrorMessage", resourceCulture);
            }
        }
        internal static string InputNewFolderDialogErrorMessage1 {
            get {
                return ResourceManager.GetString("InputNewFolderDialogErrorMessage1", resourceCulture);
            }
        }
        internal static string InputNewFolderDialogErrorMessage2 {
            get {
                return ResourceManager.GetString("InputNewFolderDialogErrorMessage2", resourceCulture);
            }
        }
        internal static string InputNewFolderDialogMessage {
            get {
                return ResourceManager.GetString("InputNewFolderDialogMessage", resourceCulture);
            }
        }
        internal static string InputNewFolderDialogTitle {
            get {
                return ResourceManager.GetString("InputNewFolderDialogTitle", resourceCulture);
            }
        }
        internal static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        internal static string PictureEffectBlind {
            get {
                return ResourceManager.GetString("PictureEffectBlind", resourceCulture);
            }
        }
        internal static string PictureEffectCheckerWipe {
            get {
                return ResourceManager.GetString("PictureEffectCheckerWipe", resourceCulture);
            }
        }
        internal static string PictureEffectFade {
            get {
                return ResourceManager.GetString("PictureEffectFade", resourceCulture);
            }
        }
        internal static string PictureEffectOff {
            get {
                return ResourceManager.GetString("PictureEffectOff", resourceCulture);
            }
        }
        internal static string PictureEffectRandom {
            get {
                return ResourceManager.GetString("PictureEffectRandom", resourceCulture);
            }
        }
        internal static string PictureEffectSlideIn {
            get {
                return ResourceManager.GetString("PictureEffectSlideIn", resourceCulture);
            }
        }
        internal static string PictureEffectSlideOut {
            get {
                return ResourceManager.GetString("PictureEffectSlideOut", resourceCulture);
            }
        }
        internal static string PictureEffectSplit {
            get {
                return ResourceManager.GetString("PictureEffectSplit", resourceCulture);
            }
        }
        internal static string PictureEffectWipeDown {
            get {
                return ResourceManager.GetString("PictureEffectWipeDown", resourceCulture);
            }
        }
        internal static string PictureEffectWipeLeft {
            get {
                return ResourceManager.GetString("PictureEffectWipeLeft", resourceCulture);
            }
        }
        internal static string PictureEffectWipeRight {
            get {
                return ResourceManager.GetString("PictureEffectWipeRight", resourceCulture);
            }
        }
        internal static string PictureEffectZoomOut {
            get {
                return ResourceManager.GetString("PictureEffectZoomOut", resourceCulture);
            }
        }
        internal static string Power {
            get {
                return ResourceManager.GetString("Power", resourceCulture);
            }
        }
        internal static string UploadScheduleConfirmMessage {
            get {
                return ResourceManager.GetString("UploadScheduleConfirmMessage", resourceCulture);
            }
        }
        internal static string UploadScheduleConfirmMessageTitle {
            get {
                return ResourceManager.GetString("UploadScheduleConfirmMessageTitle", resourceCulture);
            }
        }
    }
}
