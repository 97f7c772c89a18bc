using System.Windows.Controls;

namespace L_Welvolin.WpfP0.Pages;

public partial class SwitchesPageView : UserControl{public SwitchesPageView(){InitializeComponent();}}
