/*
 * Checks how DialogService hands a view model to the handler registered for its type, and what the
 * caller gets back. Handlers are set up once in the static constructor, and each test shows a
 * dialog and reads the answer from the view model or the returned value. The cases are the
 * blocking MessageDialogViewModel.Show, a base-type registration serving a derived view model,
 * view models with no registration, the file name set by the open-file handler, and an interaction
 * whose handler lives only inside a using block.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using Xunit;

namespace BrireTo.SDK.Tests.Dialogs
{
    /// <summary>
    /// The tests play the UI layer: they register views whose handlers answer as a user would.
    /// DialogService keeps its registrations for the whole run, so each type is registered once here.
    /// </summary>
    public class DialogServiceTests
    {
        /// <summary>
        /// Empty view types; each registration pairs a view model type with one of them, and the
        /// custom handler records which one it received.
        /// </summary>
        private class MessageView { }
        private class FileView { }
        private class CustomView { }

        /// <summary>
        /// ShownWith lets a test see which view type the handler was given.
        /// </summary>
        private class BaseCustomViewModel : ICustomDialogViewModel
        {
            public bool? Result { get; set; }
            public Type ShownWith { get; set; }
        }

        private class DerivedCustomViewModel : BaseCustomViewModel { }

        /// <summary>
        /// Result starts false, so a test can tell that it survives when no handler runs.
        /// </summary>
        private class UnregisteredViewModel : ICustomDialogViewModel
        {
            public bool? Result { get; set; } = false;
        }

        /// <summary>
        /// Static because xUnit makes a new instance for each test while DialogService keeps
        /// registrations, so registering per instance would repeat them.
        /// </summary>
        static DialogServiceTests()
        {
            // The user says No to a Yes/No question and picks the cancel button among custom ones.
            DialogService.Register(typeof(MessageDialogViewModel), typeof(MessageView), async (vm, view, parent) =>
            {
                // The yield makes the answer arrive asynchronously, so
                // MessageDialogWaitsForTheUsersAnswer only passes if Show waits for the handler to
                // finish.
                await Task.Yield();
                var m = (MessageDialogViewModel)vm;
                // Custom buttons win: the one marked IsCancel supplies the result, e.g. Back gives
                // Cancel. Without them, YesNo gets No and any other button set gets OK.
                m.Result = m.Buttons != null ? m.Buttons.First(b => b.IsCancel).Result
                    : m.Button == LDMessageBoxButton.YesNo ? LDMessageBoxResult.No : LDMessageBoxResult.OK;
            });
            // The user picks a file in the folder the dialog opened on.
            DialogService.Register(typeof(OpenFileDialogViewModel), typeof(FileView), async (vm, view, parent) =>
            {
                await Task.Yield();
                var f = (OpenFileDialogViewModel)vm;
                // With InitialDirectory "/data", this yields "/data/rec1.ld7".
                f.FileName = System.IO.Path.Combine(f.InitialDirectory, "rec1.ld7");
                f.Result = true;
            });
            // Registered for the base type only; BaseCustomViewModelServesDerivedViewModel relies
            // on the lookup reaching this handler for a subclass.
            DialogService.Register(typeof(BaseCustomViewModel), typeof(CustomView), (vm, view, parent) =>
            {
                ((BaseCustomViewModel)vm).ShownWith = view;
                ((BaseCustomViewModel)vm).Result = true;
                return Task.CompletedTask;
            });
            // Not a dialog view model: ignored.
            DialogService.Register(typeof(string), typeof(CustomView), (vm, view, parent) => throw new InvalidOperationException());
        }

        [Fact]
        public void MessageDialogWaitsForTheUsersAnswer()
        {
            Assert.Equal(LDMessageBoxResult.No, MessageDialogViewModel.Show("Delete the record?", "Delete",
                LDMessageBoxButton.YesNo, LDMessageBoxImage.Question));
            Assert.Equal(LDMessageBoxResult.Cancel, MessageDialogViewModel.Show("Save changes?", "Close",
                LDMessageBoxImage.Warning, DontShowList.ShowAlways,
                new ButtonDescription { Text = "Save", Result = LDMessageBoxResult.Yes, IsDefault = true },
                new ButtonDescription { Text = "Back", Result = LDMessageBoxResult.Cancel, IsCancel = true }));
        }

        [Fact]
        public async Task BaseRegistrationServesDerivedViewModel()
        {
            var vm = new DerivedCustomViewModel();
            // True is the Result the handler set, and ShownWith shows that the base registration's
            // view was used.
            Assert.True(await DialogService.InvokeCustom(vm));
            Assert.Equal(typeof(CustomView), vm.ShownWith);
        }

        [Fact]
        public async Task WithoutRegistrationResultKeepsItsValue()
        {
            // Neither view model has a handler, so the false initializer and the save dialog's
            // unset null come back unchanged.
            Assert.False(await DialogService.InvokeCustom(new UnregisteredViewModel()));
            Assert.Null(await DialogService.InvokeFile(new SaveFileDialogViewModel()));
        }

        [Fact]
        public async Task OpenFileDialogCarriesTheChosenName()
        {
            var vm = new OpenFileDialogViewModel { InitialDirectory = "/data", Filter = "Spartan files|*.ld7" };
            Assert.True(await DialogService.InvokeFile(vm));
            Assert.Equal(System.IO.Path.Combine("/data", "rec1.ld7"), vm.FileName);
        }

        [Fact]
        public async Task SharedInteractionReachesTheUiHandler()
        {
            // The handler answers Cancel only to OKCancel, and it is disposed at the end of the
            // block.
            using (SharedInteractions.ShowMessageDialog.RegisterHandler(ctx => ctx.SetOutput(
                ctx.Input.Button == LDMessageBoxButton.OKCancel ? LDMessageBoxResult.Cancel : LDMessageBoxResult.OK)))
            {
                var vm = new MessageDialogViewModel { Message = "Stop the meter?", Button = LDMessageBoxButton.OKCancel };
                Assert.Equal(LDMessageBoxResult.Cancel, await SharedInteractions.ShowMessageDialog.Handle(vm));
            }
        }
    }
}
