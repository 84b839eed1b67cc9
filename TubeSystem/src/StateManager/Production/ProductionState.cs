namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Production state manipulator.
    /// </summary>
    public class ProductionState : StateManager<ProductionState, IProductionState>
    {
        /// <summary>
        /// The state machine starts in NoWorkflow.
        /// </summary>
        public ProductionState()
        {
            Reset();
        }

        /// <summary>
        /// Reset always returns to NoWorkflow, the only state that is not re-entered through the
        /// Next chain.
        /// </summary>
        public void Reset()
        {
            this.Reset(ProductionStates.NoWorkflow);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is in production.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is in production; otherwise, <c>false</c>.
        /// </value>
        public bool IsInProduction
        {
            get
            {
                // Reference comparison against the single shared instance; another object with the
                // InProduction id would not match.
                return (object)base.Current == ProductionStates.InProduction;
            }
        }
    }
}
