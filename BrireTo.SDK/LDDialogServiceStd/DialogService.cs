/*
 * Routes dialog view models to registered handlers. Register stores a view type and an async
 * callback for each view-model type in a shared static map. Each Invoke method passes its view
 * model to FindMatch, awaits that callback, then returns the Result the callback left on the same
 * object. If nothing matches, Result comes back unchanged.
 */
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDDialogServiceStd
{
	public static class DialogService
	{
		private static readonly Dictionary<Type, (Type Type, Func<IDialogViewModel, Type, IDialogViewModel, Task> Invoke)> links = new();

		public static void Register(Type vmType, Type vType, Func<IDialogViewModel, Type, IDialogViewModel, Task> invoke)
		{
			// Types that do not implement IDialogViewModel are ignored silently, and registering
			// the same vmType twice makes Add throw.
			if (typeof(IDialogViewModel).IsAssignableFrom(vmType))
			{
				links.Add(vmType, (vType, invoke));
			}
		}

		public static async Task<bool?> InvokeCustom<T>(T viewModel, IDialogViewModel parent = null)
			where T : ICustomDialogViewModel
		{
			await FindMatch(viewModel, parent);
			return viewModel.Result;
		}

		public static async Task<LDMessageBoxResult> InvokeDialog<T>(T viewModel, IDialogViewModel parent = null)
			where T : IMessageDialogViewModel
		{
			await FindMatch(viewModel, parent);
			return viewModel.Result;
		}

		public static async Task<bool?> InvokeFile<T>(T viewModel, IDialogViewModel parent = null)
			where T : IFileDialogViewModel
		{
			await FindMatch(viewModel, parent);
			return viewModel.Result;
		}

		private static async Task FindMatch<T>(T viewModel, IDialogViewModel parent)
			where T : IDialogViewModel
		{
			// Lookup is by the compile-time T, not the runtime type of viewModel.
			if (links.ContainsKey(typeof(T)))
			{
				var match = links[typeof(T)];
				Type resultType = match.Type;
				await match.Invoke(viewModel, resultType, parent);
			}
			else
			{
				// Otherwise the first registered key that T derives from is used; if there is
				// none, the default tuple's null Invoke means no callback runs.
				var match = links.Where(l => l.Key.IsAssignableFrom(typeof(T))).Select(l => l.Value).FirstOrDefault();
				Type resultType = match.Type;
				var hold = match.Invoke;
				if (hold != null)
				{
					await hold(viewModel, resultType, parent);
				}
			}
		}
	}
}
