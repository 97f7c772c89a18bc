using System.Windows.Controls;

namespace L_Welvolin.WpfP0.Pages;

public partial class ScreenPageView : UserControl{public ScreenPageView(){InitializeComponent();}}
