using System;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
    /// <summary>
    /// Remote call control.
    /// </summary>
    public static class RemoteCallControl
    {
        /// <summary>
        /// Thread-static so each thread carries its own pending timeout choice without affecting
        /// others.
        /// </summary>
        [ThreadStatic]
        private static RemoteCallTimeout timeout;

        /// <summary>
        /// Returns the currently applied timeout. This gets reset after every remote call.
        /// </summary>
        public static RemoteCallTimeout Timeout => timeout;

        /// <summary>
        /// Returns true if a timeout has been applied manually.
        /// </summary>
        public static bool HasTimeout => timeout != RemoteCallTimeout.None;

        /// <summary>
        /// True if timeout is known to occur immediately.
        /// </summary>
        public static bool TimeoutImmediately => timeout == RemoteCallTimeout.Immediate;

        /// <summary>
        /// Applies a quick timeout on a function call.
        /// </summary>
        /// <typeparam name="T">Return type of the function being applied.</typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        public static T Quick<T>( Func<T> action )
        {
            // Wrap the request with call.
            return Call( action, RemoteCallTimeout.Quick );
        }

        /// <summary>
        /// Applies a quick timeout on a action call.
        /// </summary>
        /// <param name="action"></param>
        public static void Quick( Action action )
        {
            // Wrap the request with call.
            Call( action, RemoteCallTimeout.Quick );
        }

        /// <summary>
        /// Applies an extended timeout on a function call.
        /// </summary>
        /// <typeparam name="T">Return type of the function being applied.</typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        public static T Extended<T>( Func<T> action )
        {
            // Wrap the request with call.
            return Call( action, RemoteCallTimeout.Extended );

        }

        /// <summary>
        /// Applies an extended timeout on a action call.
        /// </summary>
        /// <param name="action"></param>
        public static void Extended( Action action )
        {
            // Wrap the request with call.
            Call( action, RemoteCallTimeout.Extended );
        }

        /// <summary>
        /// Runs the function with no timeout, then resets to Default.
        /// </summary>
        public static T NoTimeout<T>( Func<T> action )
        {
            return Call( action, RemoteCallTimeout.None );
        }

        /// <summary>
        /// Runs the action with no timeout, then resets to Default.
        /// </summary>
        public static void NoTimeout( Action action )
        {
            // Wrap the request with call.
            Call( action, RemoteCallTimeout.None );
        }

		/// <summary>
		/// Calls the action with a timeout. The timeout gets automatically reset.
		/// </summary>
		/// <param name="action"></param>
		/// <param name="timeout"></param>
		public static void Call( Action action, RemoteCallTimeout timeout )
		{
			// The timeout applies only to remote calls made on this thread inside the action.
			RemoteCallControl.timeout = timeout;
			try
			{
				action();
			}
			finally
			{
				// After the call the value is Default, not the value from before, so nested calls
				// reset an outer choice.
				RemoteCallControl.timeout = RemoteCallTimeout.Default;
			}
		}

		/// <summary>
		/// Calls the function for with a timeout. The call gets automatically reset.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="action"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		public static T Call<T>( Func<T> action, RemoteCallTimeout timeout )
        {
			// Same rule as the action overload: set for the duration of the function only.
			RemoteCallControl.timeout = timeout;
			try
			{
				return action();
			}
			finally
			{
				// Reset happens even when the function throws.
				RemoteCallControl.timeout = RemoteCallTimeout.Default;
			}
        }
    }
}
