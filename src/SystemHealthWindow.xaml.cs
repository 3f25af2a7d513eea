using System.Windows;
using ZensaRia.Services;

namespace ZensaRia;

/// <summary>
/// Shows the read-only health checks of SystemToolsService and when they were taken.
/// </summary>
public partial class SystemHealthWindow : Window
{
    public SystemHealthWindow(SystemToolsService systemTools)
    {
        InitializeComponent();
        ChecksList.ItemsSource = systemTools.GetHealthChecks();
        GeneratedText.Text = LocalizationService.Instance.Format("HealthGenerated", DateTime.Now);
    }
}
