using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Foundation.MVVM
{
    /// <summary>Raises PropertyChanged for a property named by a lambda, e.g. RaisePropertyChanged(() => Name).</summary>
    public abstract class MVVMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var member = (MemberExpression)property.Body;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member.Member.Name));
        }
    }

    /// <summary>A command that runs its action with the command parameter; it can always run.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
