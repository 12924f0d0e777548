/*
 * Keeps one process-wide map from each singleton type to whether it is still being built or
 * finished; each call overwrites any earlier state under one shared lock.
 */
using System;
using System.Collections.Generic;

namespace Torrimex.Navsuite.SingletonManagement {
	public enum InstantiationState {
		Instantiating,
		Instantiated
	}

	/// <summary>
	/// Records the instantiation state of each singleton type.
	/// </summary>
	public static class SingletonRegistry {

		static object _Sync = new Object();
		static Dictionary<Type, InstantiationState> _States = new Dictionary<Type, InstantiationState>();

		public static void SetInstantiationState(Type type, InstantiationState state) {
			lock (_Sync) {
				_States[type] = state;
			}
		}
	}
}
