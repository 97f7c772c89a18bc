using System.Windows.Controls;

namespace L_Welvolin.WpfP0.Pages;

public partial class LightingPageView : UserControl{public LightingPageView(){InitializeComponent();}}
