using System.Windows;
using System.Windows.Controls;

namespace SystemTrayApplication
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
	}
}
