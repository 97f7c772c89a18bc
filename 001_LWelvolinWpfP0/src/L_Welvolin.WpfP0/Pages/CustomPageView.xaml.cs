using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace L_Welvolin.WpfP0.Pages;

public partial class CustomPageView : UserControl{public CustomPageView(){InitializeComponent();CustomPage.PreviewMouseWheel+=CustomPage_PreviewMouseWheel;}private void CustomPage_PreviewMouseWheel(object sender,MouseWheelEventArgs e){if(e.Handled)return;DependencyObject? source=e.OriginalSource as DependencyObject;for(DependencyObject? node=source;node!=null&&!ReferenceEquals(node,CustomPage);node=VisualTreeHelper.GetParent(node)){if(node is ComboBox combo&&combo.IsDropDownOpen)return;if(node is ScrollViewer nested&&!ReferenceEquals(nested,CustomPage)){bool hasScroll=e.Delta>0?nested.VerticalOffset>0:nested.VerticalOffset<nested.ScrollableHeight;if(hasScroll)return;}}CustomPage.ScrollToVerticalOffset(CustomPage.VerticalOffset-e.Delta);e.Handled=true;}}
