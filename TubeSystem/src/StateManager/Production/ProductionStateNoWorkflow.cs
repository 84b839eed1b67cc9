namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Production state "No workflow".
    /// </summary>
    public class ProductionStateNoWorkflow : IProductionState
    {
        /// <summary>
        /// Set once by ProductionStates; Next stays null if this instance is built anywhere else.
        /// </summary>
        private IProductionState _nextState;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductionStateNoWorkflow"/> class.
        /// </summary>
        public ProductionStateNoWorkflow(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Protected internal, unlike the other states, so derived types outside the assembly could
        /// also rewire it.
        /// </summary>
        protected internal void setNextState(IProductionState nextState)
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
                return ProductionStateId.NoWorkflow;
            }
        }

        /// <summary>
        /// Gets the next state.
        /// </summary>
        public IProductionState Next
        {
            get
            {
                // Leads to MakeReady; this state is reached again only through Reset.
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
                // Always true, so leaving no-workflow is never blocked by this state.
                return true;
            }
        }
    }
}
