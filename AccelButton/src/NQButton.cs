/*
 * NQButton is the cool Button that has mouse hold acceleration.
 * 
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AccelButton {
    /// <summary>
    /// Extends the standard button so that holding the left mouse button repeats the click and
    /// ramps a step value. A press raises one click at once and starts a timer. Each tick raises
    /// another click and moves CurrentInc one unit further from zero, capped in size at FinalInc.
    /// The first tick waits InitialDelay and later ticks wait StepDelay. On release the timer
    /// stops, and a flag shared by OnMouseUp and OnClick drops the click the base button raises on
    /// release.
    /// </summary>
    public class NQButton : Button {
        //
        // Constructor
        // 
        public NQButton() {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }

        #region ---- Properties -----
        [Category("Acceleration"), 
            DefaultValue(500), 
            Description("Initial delay in milliseconds for timer. Must be greater than zero.")]
        public int InitialDelay {
            get { return mInitialDelay; }
            set { 
                mInitialDelay = value;
                // Values below one become one, so the timer interval stays positive; for example,
                // 0 or -5 stores 1.
                if (mInitialDelay < 1) mInitialDelay = 1; 
            }
        }
        [Category("Acceleration"),
            DefaultValue(300),
            Description("Delay between acceleration steps in milliseconds for timer. Must be greater than zero.")]
        public int StepDelay
        {
            get { return mStepDelay; }
            set
            {
                mStepDelay = value;
                if (mStepDelay < 1) mStepDelay = 1; 
            }
        }

        [Category("Acceleration"),
        DefaultValue(1),
        Description("Current increment used")]
        public int CurrentInc
        {
            get { return mCurrentInc; }
            set { mCurrentInc = value; }
        }

        [Category("Acceleration"),
        DefaultValue(10),
        Description("Final Increment, absolute value is used, determine direction with StartingInc")]
        public int FinalInc
        {
            get { return mFinalInc; }
            // Only the magnitude is kept, because the sign of StartingInc picks the direction and
            // the tick clamps CurrentInc between -FinalInc and FinalInc.
            set { mFinalInc = Math.Abs(value); }
        }

        [Category("Acceleration"),
        DefaultValue(1),
        Description("Starting Increment, negative value means count down")]
        public int StartingInc
        {
            get { return mStartingInc; }
            set { mStartingInc = value; }
        }
        #endregion



        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // A timer left from an earlier press is stopped, unhooked and disposed, so two
                // timers do not tick at once.
                if (mTimer != null)
                {
                    mTimer.Stop();
                    mTimer.Tick -= new EventHandler(NQTimer_Tick);
                    mTimer.Dispose();
                }
                // Each press restarts the ramp, so the click raised next sees the starting step.
                mCurrentInc = mStartingInc;
                this.OnClick(EventArgs.Empty);
                mTimer = new System.Windows.Forms.Timer();
                // The first repeat waits the longer initial delay, and the tick handler then
                // switches to StepDelay.
                mTimer.Interval = mInitialDelay;
                mTimer.Tick += new EventHandler(NQTimer_Tick);
                mTimer.Start();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {

            // Set a boolean to indictate that we are in the process
            // of "mousing up". This will be checked in our overridden 
            // OnClick method so that we can do the right thing...
            mousingUp = true; 

            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                mTimer.Stop();
                mTimer.Tick -= new EventHandler(NQTimer_Tick);
                mTimer.Dispose();
            }

            mousingUp = false; // Always reset "state" before exiting...

        }

        protected override void OnClick(EventArgs e)
        {
            if (mousingUp) return; // Skip click event...
            base.OnClick(e);
        }

        /// <summary>
        /// True only while OnMouseUp runs, so clicks from OnMouseDown and from ticks still pass
        /// through OnClick.
        /// </summary>
        private bool mousingUp = false;
        private int mStartingInc = 1;
        private int mFinalInc = 10;
        private int mCurrentInc = 1;
        private int mInitialDelay = 500;
        private int mStepDelay = 300;
        private System.ComponentModel.IContainer components = null;
        private Timer mTimer = null;

        private void NQTimer_Tick(object sender, EventArgs e){
            
            OnClick(EventArgs.Empty); // Simulate a button "click" each time...

            // From the second tick on, repeats come every StepDelay milliseconds.
            mTimer.Interval = mStepDelay > 0 ? mStepDelay : 1; // After first tick, start each "step"...

            // A non-negative StartingInc counts up and a negative one counts down; with
            // StartingInc 1 and FinalInc 10, ticks give 2, 3 and so on up to 10, then hold.
            if (mStartingInc >= 0)
                mCurrentInc++;
            else
                mCurrentInc--;

            // This clamp also catches a StartingInc beyond FinalInc: starting at 15 with FinalInc
            // 10, the first tick gives 16, which becomes 10.
            if (mCurrentInc > mFinalInc) mCurrentInc = mFinalInc;
            if (mCurrentInc < -mFinalInc) mCurrentInc = -mFinalInc;
        }

    }

}
