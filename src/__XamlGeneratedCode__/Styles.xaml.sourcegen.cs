namespace __XamlGeneratedCode__
{
    /// <summary>
    /// Styles_xaml
    /// </summary>
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Resources/Styles/Styles.xaml")]
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class __Type310EE61ACE7060D8 : global::Microsoft.Maui.Controls.ResourceDictionary
    {
        /// <summary>
        /// Constructing this dictionary is the only way its styles get loaded; merging it into
        /// application resources without instantiating this type leaves every style it defines
        /// absent.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        public __Type310EE61ACE7060D8()
        {
            // InitializeComponent must run before the dictionary is used, because it fills the
            // entries from Styles.xaml; lookups made earlier find nothing.
            this.InitializeComponent();
        }
    }
}
