#nullable disable
using System;

namespace ELVIRO.Interfaces
{
    /// <summary>
    /// Defines the generic arguments when switching between game screens. This is used when
    /// <see cref="StateStatusCodes.StateSwitchRequest"/> is asked for.
    /// </summary>
    /// <remarks>
    /// This argument could be used for instances where you want to switch game screens but
    /// need certain bits of information passing along with the new screen being requested.
    /// If you use this however, you must define your modules / gamescreens to receive these
    /// constructor args in order to deal with the query.
    /// </remarks>
    public class StateEventArgs
    {
        /// <summary>
        /// Initialises a settings object to hold state variables, to aid in moving between screens.
        /// </summary>
        /// <param name="currentStateStatusCode">The desired status code to reset the state machine with.</param>
        /// <param name="newState">The enum describing the new state.</param>
        /// <param name="constructorArgs"> An object array of the constructor args in order for the new module.</param>
        public StateEventArgs(StateStatusCodes currentStateStatusCode, Enum newState, params object[] constructorArgs)
        {
            // NewState is typed as the base Enum, so any screen enum fits; the receiver must cast
            // it back to its own enum type.
            NewState = newState;
            StatusCode = currentStateStatusCode;
            // Stored as given, not copied. With no trailing arguments the params array is empty,
            // not null; a caller passing null explicitly stores null. Elements must be in the
            // order the new module's constructor expects.
            ConstructorArgs = constructorArgs;
        }
        /// <summary>
        /// Describes the <see cref="StateStatusCodes"/> enum for this object.
        /// </summary>
        /// <value>The status code.</value>
        public StateStatusCodes StatusCode { get; private set; }

        /// <summary>
        /// Describes the constructor arguments for this object.
        /// </summary>
        /// <value>The constructor arguments.</value>
        /// <remarks>Used between switches of a <see cref="IGameState"/>.</remarks>
        public object[] ConstructorArgs { get; private set; }
        /// <summary>
        /// Describes the <see cref="System.Enum"/> for this object.
        /// </summary>
        /// <value>The new state.</value>
        public Enum NewState { get; private set; }
    }
}
