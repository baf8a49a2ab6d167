using System.Windows.Forms;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Interface for agent behavior providers
    /// </summary>
    public interface IAgentSettingsProvider
    {
        /// <summary>
        /// The behavior type handled by this provider
        /// </summary>
        int BehaviorType { get; }

        /// <summary>
        /// The use may need to disable the view rights of users (access to the behavior at all at the
        /// console level).  For example - at alpha site, users should not have access to create
        /// LDF rules because they have visibility to the same computers as affected by the alpha
        /// site rules in the LDF node.
        /// </summary>
        bool HasViewRights { get; }

        /// <summary>
        /// The use may need to disable the deploy rights of users at the console level.
        /// </summary>
        bool HasDeployRights { get; }

        /// <summary>
        /// The use may need to disable the edit rights of users (access to editing properties of the behavior)
        /// at the console level.  For example, LDF should allow users to see rules, but not
        /// allow them to create new ones.
        /// </summary>
        bool HasEditRights { get; }

        /// <summary>
        /// Features that only apply or are not needed at the circumstance level may not want
        /// to offer the ability for users to remove agent settings.
        /// </summary>
        bool AllowsRemoveSettings { get; }

        /// <summary>
        /// An image of the current behavior, presumably different from the default image
        /// </summary>
        System.Drawing.Bitmap Image { get; }

        /// <summary>
        /// The default behavior image for the agent behavior provider
        /// </summary>
        System.Drawing.Bitmap ImageDefault { get; }

        /// <summary>
        /// The handler for actually having the agent setting do its thing to
        /// let the user configure a specific agent setting object.
        /// </summary>
        /// <param name="ab">Behavior object corresponding to the type of agent setting</param>
        /// <returns></returns>
        bool EditBehavior(AgentBehavior ab);

        /// <summary>
        /// Come up with a new default version of the behavior
        /// </summary>
        /// <returns>AgentBehavior object not saved to database</returns>
        AgentBehavior GetNewBehavior();

        /// <summary>
        /// Manage Behavior module has dynamic title, this is how behaviors add their name to the list
        /// </summary>
        /// <returns></returns>
        string GetManageBehaviorsTitle();

        /// <summary>
        /// The current behavior item can add help links to the list in the help bar, such as:
        /// "How To AntiVirus" link for the AV behavior 
        /// </summary>
        void ShowManageBehaviorsHelp();

        /// <summary>
        /// This is called the first time the behavior select combobox appears on the screen, usually
        /// some time after the console loads. PLUG IN SHOULD DO LITTLE STUFF HERE - only initialize data,
        /// and if something needs to be done to laod that will be needed soon, do that - but user may not
        /// use this after all.  Delay the expensive initialization until it needs done.  This function
        /// is not a replacement for initing the provider class when the plug-in is selected.
        /// </summary>
        void OnInitializeAgentSettingsForm();
    }
}
