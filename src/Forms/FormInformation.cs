using System.Reflection;
using System.Windows.Forms;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// The about box: product name, version and copyright of this assembly.
    /// </summary>
    public partial class FormInformation : Form
    {
        public FormInformation()
        {
            InitializeComponent();

            var assembly = Assembly.GetExecutingAssembly();
            labelProduct.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;
            // The resource text holds the "{0}" place of the version.
            labelVersion.Text = string.Format(labelVersion.Text, assembly.GetName().Version);
            labelCopyright.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
        }
    }
}
