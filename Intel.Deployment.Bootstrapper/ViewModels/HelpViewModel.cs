/*
 * Backs the help page. It holds pairs of switch text and description, and flattens them into two
 * newline-joined strings, names and values, for side-by-side display.
 */
using System.Linq;
using System.Collections.Generic;

using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class HelpViewModel : BaseViewModel
    {
        #region Member Vars/Props

        // --- IHelpViewModel implementation ------------------

        public Dictionary<string, string> Switches
        {
            get
            {
                if (_Switches == null)
                {
                    // The dictionary is built on the first read and then reused.
                    _Switches = this.GetSwitches();
                }
                return _Switches;
            }
            set
            {
                if (_Switches != value)
                {
                    _Switches = value;
                    OnPropertyChanged("Switches");
                }
            }
        }
        private Dictionary<string, string> _Switches;

        /// <summary>
        /// A Dictionary's Keys and Values enumerate in the same order as each other, so line n of
        /// SwitchNames matches line n of SwitchValues.
        /// </summary>
        public string SwitchNames { get { return string.Join("\n", Switches.Keys.ToArray()); } }
        public string SwitchValues { get { return string.Join("\n", Switches.Values.ToArray()); } }

        #endregion
        #region Ctor

        public HelpViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
            BannerSubtitle = Resources.HelpView_BannerSubtitle;
            View = new HelpView(this);
        }
        #endregion

        #region Private Methods

        // ------------------------------------------------------
        private Dictionary<string, string> GetSwitches()
        {
            // The keys are display text only and are not used for parsing. The descriptions come
            // from resources for the current resource culture. A repeated key would throw when the
            // dictionary is built.
            Dictionary<string, string> switches = new Dictionary<string, string>
            {
                { "-?", Resources.SwitchText_Help },
                { "-s", Resources.SwitchText_Silent },
 
                { "-p <path>", Resources.SwitchText_Path },
                { "-log <path>", Resources.SwitchText_Log },
                { "-lang <LCID>", Resources.SwitchText_Language },

                { "-norestart", Resources.SwitchText_NoRestart },
                { "-downgrade", Resources.SwitchText_Downgrade }
            };

            return switches;
        }
        #endregion
    }
}
