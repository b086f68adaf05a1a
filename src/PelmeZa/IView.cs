/*
 * Declares the view contract: a view only has to reload its contents asynchronously.
 */
using System.Threading.Tasks;
using System.Windows;
using PelmeZa.Core;

namespace PelmeZa
{
    public interface IView
    {
        Task RefreshAsync();
    }
}
