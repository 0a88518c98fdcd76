namespace Update.Properties {
    /// <summary>
    ///   Lớp tài nguyên mang tính kiểu mạnh dùng để tra cứu các chuỗi đã được bản địa hóa, v.v.
    /// </summary>
    // Lớp này được tự động tạo bởi lớp StronglyTypedResourceBuilder
    // thông qua một công cụ như ResGen hoặc Visual Studio.
    // Để thêm hoặc bớt một thành viên, hãy chỉnh sửa tệp .ResX của bạn, sau đó chạy lại ResGen
    // với tùy chọn /str hoặc xây dựng lại dự án VS của bạn.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Trả về thể hiện ResourceManager được lưu vào bộ nhớ đệm bởi lớp này.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Update.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Ghi đè thuộc tính CurrentUICulture của luồng hiện tại cho
        ///   tất cả các tra cứu tài nguyên bằng lớp tài nguyên mang tính kiểu mạnh này.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Bitmap BackProcessBar {
            get {
                object obj = ResourceManager.GetObject("BackProcessBar", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap BackVolumeMusic {
            get {
                object obj = ResourceManager.GetObject("BackVolumeMusic", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_checkbox_h {
            get {
                object obj = ResourceManager.GetObject("btn_checkbox_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_checkbox_n {
            get {
                object obj = ResourceManager.GetObject("btn_checkbox_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_start_c {
            get {
                object obj = ResourceManager.GetObject("btn_start_c", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_start_h {
            get {
                object obj = ResourceManager.GetObject("btn_start_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_start_n {
            get {
                object obj = ResourceManager.GetObject("btn_start_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_uncheckbox_h {
            get {
                object obj = ResourceManager.GetObject("btn_uncheckbox_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap btn_uncheckbox_n {
            get {
                object obj = ResourceManager.GetObject("btn_uncheckbox_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Button_Close_h {
            get {
                object obj = ResourceManager.GetObject("Button_Close_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Button_Close_n {
            get {
                object obj = ResourceManager.GetObject("Button_Close_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Button_Min_h {
            get {
                object obj = ResourceManager.GetObject("Button_Min_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Button_Min_n {
            get {
                object obj = ResourceManager.GetObject("Button_Min_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap ButtonSave_h {
            get {
                object obj = ResourceManager.GetObject("ButtonSave_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap ButtonSave_n {
            get {
                object obj = ResourceManager.GetObject("ButtonSave_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap ColorVolumeMusic {
            get {
                object obj = ResourceManager.GetObject("ColorVolumeMusic", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap MainFrame {
            get {
                object obj = ResourceManager.GetObject("MainFrame", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Icon MainIcon64 {
            get {
                object obj = ResourceManager.GetObject("MainIcon64", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap ProcessBarCount {
            get {
                object obj = ResourceManager.GetObject("ProcessBarCount", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap ProcessBarDownload {
            get {
                object obj = ResourceManager.GetObject("ProcessBarDownload", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonDC_h {
            get {
                object obj = ResourceManager.GetObject("RightListButtonDC_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonDC_n {
            get {
                object obj = ResourceManager.GetObject("RightListButtonDC_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonFaceBook_h {
            get {
                object obj = ResourceManager.GetObject("RightListButtonFaceBook_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonFaceBook_n {
            get {
                object obj = ResourceManager.GetObject("RightListButtonFaceBook_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonForum_h {
            get {
                object obj = ResourceManager.GetObject("RightListButtonForum_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonForum_n {
            get {
                object obj = ResourceManager.GetObject("RightListButtonForum_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonSetting_h {
            get {
                object obj = ResourceManager.GetObject("RightListButtonSetting_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonSetting_n {
            get {
                object obj = ResourceManager.GetObject("RightListButtonSetting_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonWeb_h {
            get {
                object obj = ResourceManager.GetObject("RightListButtonWeb_h", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RightListButtonWeb_n {
            get {
                object obj = ResourceManager.GetObject("RightListButtonWeb_n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingCheckDeep {
            get {
                object obj = ResourceManager.GetObject("SettingCheckDeep", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingFrame {
            get {
                object obj = ResourceManager.GetObject("SettingFrame", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingMusicChecked {
            get {
                object obj = ResourceManager.GetObject("SettingMusicChecked", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingMusicUnCheck {
            get {
                object obj = ResourceManager.GetObject("SettingMusicUnCheck", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingRadioCustomCheck {
            get {
                object obj = ResourceManager.GetObject("SettingRadioCustomCheck", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingRadioCustomUnCheck {
            get {
                object obj = ResourceManager.GetObject("SettingRadioCustomUnCheck", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingSoundChecked {
            get {
                object obj = ResourceManager.GetObject("SettingSoundChecked", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingSoundUnCheck {
            get {
                object obj = ResourceManager.GetObject("SettingSoundUnCheck", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SettingUnCheckDeep {
            get {
                object obj = ResourceManager.GetObject("SettingUnCheckDeep", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
