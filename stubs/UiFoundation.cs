// Stand-in for the host SDK's MVVM and UI helpers the view models use without defining them:
// observable bases, the permission-gated async command, the save helpers, background tasks, text
// lookup, dialog extension methods, and plain dialog stand-ins that answer only what they are given.
using System.Windows;
using System.Windows.Input;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;

namespace SDM.UI.Foundation.Localization
{
    public interface ILocalizationService
    {
        string GetText(string key, string defaultValue);
    }

    /// <summary>Text lookup; the stand-in has no translations and returns the default text.</summary>
    public static class Loc
    {
        public static string T(string key, string defaultValue) => defaultValue;
    }
}

namespace SDM.UI.Foundation.Abstractions
{
    public interface IRecipeEditorShellFactory
    {
        FrameworkElement CreateEditor();
    }

    public interface IRecipeEditorViewProvider
    {
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }

    /// <summary>View-model base holding the host's security, events, audit and dialogs.</summary>
    public abstract class SecuredObservableObject : ObservableObject
    {
        protected readonly ISecurityService? _securityService;
        protected readonly IEventAggregator? _eventAggregator;
        protected readonly ISecurityAuditService? _audit;
        protected readonly IDialogService? _dialogService;

        protected SecuredObservableObject(ISecurityService? securityService, IEventAggregator? eventAggregator,
            ISecurityAuditService? auditService, IDialogService? dialogService)
        {
            _securityService = securityService;
            _eventAggregator = eventAggregator;
            _audit = auditService;
            _dialogService = dialogService;
        }
    }

    /// <summary>Base of configuration editors: runs a save and toasts its outcome.</summary>
    public abstract class CfgEditorViewModelBase : SecuredObservableObject
    {
        protected CfgEditorViewModelBase(ISecurityService? securityService, IEventAggregator? eventAggregator,
            ISecurityAuditService? auditService, IDialogService? dialogService)
            : base(securityService, eventAggregator, auditService, dialogService)
        {
        }

        protected Task RunSaveAsync(Action writeAction, Func<string> successMessage, Func<Exception, string> failureMessage,
            IEventAggregator? toastService = null, ILogService? logger = null)
            => SaveOperationHelper.RunAsync(_ => { writeAction(); return Task.CompletedTask; },
                successMessage, failureMessage, toastService: toastService, logger: logger);
    }

    public static class SaveOperationHelper
    {
        /// <summary>
        /// Runs a save: a validation message stops it with a warning toast; otherwise the work runs and
        /// its outcome is toasted. Failures are logged and rethrown so the caller can audit them.
        /// </summary>
        public static async Task RunAsync(Func<CancellationToken, Task> work, Func<string> successMessage,
            Func<Exception, string> failureMessage, Func<string?>? validate = null,
            IEventAggregator? toastService = null, ILogService? logger = null, CancellationToken cancellationToken = default)
        {
            var invalid = validate?.Invoke();
            if (invalid is not null)
            {
                toastService?.PublishToast(invalid, ToastLevel.Warning, 5000);
                throw new InvalidOperationException(invalid);
            }

            try
            {
                await work(cancellationToken);
            }
            catch (Exception ex)
            {
                var message = failureMessage(ex);
                logger?.Error(message, ex);
                toastService?.PublishToast(message, ToastLevel.Error, 5000);
                throw;
            }

            toastService?.PublishToast(successMessage(), ToastLevel.Success, 3000);
        }
    }

    /// <summary>
    /// A command that runs only for a user holding its permission (any user when there is no security
    /// service). Built with an audit service, every run writes an audit entry: action = the permission,
    /// the user, success or failure with the error.
    /// </summary>
    public sealed class AsyncPermissionCommand : ICommand
    {
        private readonly ISecurityService? _security;
        private readonly ISecurityAuditService? _audit;
        private readonly string _permission;
        private readonly Func<object?, Task> _execute;
        private readonly Func<bool>? _canExecute;

        public AsyncPermissionCommand(ISecurityService? security, string permission, Func<Task> execute, Func<bool>? canExecute = null)
            : this(security, null, permission, _ => execute(), canExecute)
        {
        }

        public AsyncPermissionCommand(ISecurityService? security, ISecurityAuditService? audit, string permission,
            Func<object?, Task> execute, Func<bool>? canExecute = null)
        {
            _security = security;
            _audit = audit;
            _permission = permission;
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter)
            => (_security is null || _security.HasPermission(_permission)) && (_canExecute?.Invoke() ?? true);

        public void Execute(object? parameter) => AsyncUi.FireAndForget(() => ExecuteAsync(parameter), _permission);

        public async Task ExecuteAsync(object? parameter)
        {
            if (!CanExecute(parameter))
                return;
            var entry = new SecurityAuditEntry
            {
                Action = _permission,
                Username = _security?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success,
            };
            try
            {
                await _execute(parameter);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failure;
                entry.Detail = ex.Message;
                throw;
            }
            finally
            {
                try { _audit?.Log(entry); } catch { }
            }
        }
    }

    public static class AsyncUi
    {
        /// <summary>Where failures of background tasks are logged; the host sets it at start-up.</summary>
        public static ILogService? Logger { get; set; }

        /// <summary>Runs a task without awaiting it and logs its failure under the given name.</summary>
        public static async void FireAndForget(Func<Task> work, string name)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                Logger?.Error($"{name}: {ex.Message}", ex);
            }
        }
    }
}

namespace SDM.UI.Foundation.Dialogs
{
    public static class DialogServiceExtensions
    {
        public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogs, string message, string? title = null)
            => ShowAsync(dialogs, "Confirm", message, title);

        public static Task ShowMessageAsync(this IDialogService dialogs, string message, string? title = null)
            => ShowAsync(dialogs, "Message", message, title);

        public static Task ShowWarningAsync(this IDialogService dialogs, string message, string? title = null)
            => ShowAsync(dialogs, "Warning", message, title);

        public static Task ShowErrorAsync(this IDialogService dialogs, string message, string? title = null)
            => ShowAsync(dialogs, "Error", message, title);

        private static Task<IDialogResult> ShowAsync(IDialogService dialogs, string name, string message, string? title)
        {
            var done = new TaskCompletionSource<IDialogResult>();
            dialogs.ShowDialog(name, new DialogParameters { ["message"] = message, ["title"] = title }, done.SetResult);
            return done.Task;
        }
    }

    public interface IInputDialogService
    {
        string? ShowInput(string prompt, string title, string defaultValue);
    }

    public interface IFileDialogService
    {
        string[]? ShowOpenFileDialog(string title, string filter);
        string? ShowSaveFileDialog(string title, string filter, string? initialFileName, string? initialDirectory);
    }

    /// <summary>Stand-in dialogs: records each dialog and answers with <see cref="Answer"/> (none unless set).</summary>
    public sealed class DialogServiceStub : IDialogService
    {
        public ButtonResult Answer { get; set; } = ButtonResult.None;
        public List<(string Name, string? Message)> Shown { get; } = new();

        public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
        {
            Shown.Add((name, parameters.TryGetValue("message", out var message) ? message as string : null));
            callback(new DialogResult(Answer));
        }
    }

    /// <summary>Stand-in text input: answers <see cref="Answer"/>; null means cancelled.</summary>
    public sealed class InputDialogStub : IInputDialogService
    {
        public string? Answer { get; set; }

        public string? ShowInput(string prompt, string title, string defaultValue) => Answer;
    }

    /// <summary>Stand-in file dialogs: answer the paths they are given; null means cancelled.</summary>
    public sealed class FileDialogStub : IFileDialogService
    {
        public string? OpenAnswer { get; set; }
        public string? SaveAnswer { get; set; }

        public string[]? ShowOpenFileDialog(string title, string filter) => OpenAnswer is null ? null : new[] { OpenAnswer };

        public string? ShowSaveFileDialog(string title, string filter, string? initialFileName, string? initialDirectory) => SaveAnswer;
    }
}
