namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Production state "In production".
    /// </summary>
    public class ProductionStateInProduction : IProductionState
    {
        /// <summary>
        /// Set once by ProductionStates; Next stays null if this instance is built anywhere else.
        /// </summary>
        private IProductionState _nextState;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductionStateInProduction"/> class.
        /// </summary>
        public ProductionStateInProduction(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Internal so that only this assembly wires the transition chain.
        /// </summary>
        internal void setNextState(IProductionState nextState)
        {
            _nextState = nextState;
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public ProductionStateId Id
        {
            get
            {
                // The id is fixed by the type, whatever name is passed to the constructor.
                return ProductionStateId.InProduction;
            }
        }

        /// <summary>
        /// Gets the next state.
        /// </summary>
        public IProductionState Next
        {
            get
            {
                // Points back to MakeReady, so production and make-ready alternate with no way
                // back to NoWorkflow through Next.
                return _nextState;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can change.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can change; otherwise, <c>false</c>.
        /// </value>
        public bool CanChange
        {
            get
            {
                // Always true, so leaving production is never blocked by this state.
                return true;
            }
        }
    }
}
