/*
 * Base class giving view models ReactiveUI property change notification.
 */
using ReactiveUI;

namespace FtpWebdavUtility.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
