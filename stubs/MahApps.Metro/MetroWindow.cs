// Заглушка MahApps.Metro: окно MetroWindow, Extensions.Invoke и XAML-пространство имён controls, только то, что использует клиент.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window { }

    public static class Extensions
    {
        // Выполняет действие в потоке диспетчера объекта и ждёт его завершения
        public static void Invoke(DispatcherObject obj, Action action) => obj.Dispatcher.Invoke(action);
    }
}
