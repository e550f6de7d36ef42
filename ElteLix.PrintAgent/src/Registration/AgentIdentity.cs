/*
 * Holds the agent's identity for the service, built from a CustomerKey: customer name and display
 * name, an agent id, a consumer key, and the decoded binary secret. The agent id is either given,
 * or, when only a key is passed, taken from LocalConfig's PrepareMachineGuid for that customer.
 * The parameterless constructor reads the key from the default registration. TryLoad checks the
 * default registration and builds an identity only when it is valid. The static Current slot is
 * assigned by callers and read by GetUserAgentString.
 */
using System;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Communication;
using ElteLix.Utility;

namespace ElteLix.PrintAgent.Registration
{
    public class AgentIdentity : IAgentIdentity
    {
        static AgentIdentity current;

        string customer;
        string customerDisplayName;
        string agentId;
        string consumerKey;
        byte[] consumerSecret;
        bool hasSitePassword;

        /// <summary>
        /// Uses the id as given and does not null-check customerKey; Init dereferences it, so a
        /// null key throws NullReferenceException.
        /// </summary>
        public AgentIdentity(System.Guid agentId, CustomerKey customerKey)
        {
            Init(agentId, customerKey);
        }

        public AgentIdentity(CustomerKey customerKey)
        {
            // Checked before PrepareMachineGuid, so a missing customer name fails with
            // ArgumentNullException before any machine id is prepared.
            if (customerKey == null || String.IsNullOrEmpty(customerKey.Customer))
            {
                throw new ArgumentNullException("customerKey cannot be null");
            }

            System.Guid machineGuid = LocalConfig.Current.PrepareMachineGuid(customerKey.Customer, true);
            Init(machineGuid, customerKey);
        }

        /// <summary>
        /// If the default registration is null, reading CustomerKey throws NullReferenceException
        /// before the chained constructor's own check runs.
        /// </summary>
        public AgentIdentity()
            : this(AgentRegistration.GetDefaultAgentRegistration().CustomerKey)
        {
        }

        public static AgentIdentity Current
        {
            get
            {
                return current;
            }
            set
            {
                current = value;
            }
        }

        public static AgentIdentity TryLoad()
        {
            AgentIdentity result = null;
            AgentRegistration registration = AgentRegistration.GetDefaultAgentRegistration();
            if (registration == null)
            {
                return null;
            }

            // Built only after validity is checked, so an invalid registration yields no
            // identity while the stored key and registration are reset.
            if (!registration.IsValid())
            {
                //make sure that the site is running by default when the user does not have an id
                foreach (ServerSiteRegistration site in registration.SiteRegistrations)
                {
                    site.SiteEnabled = true;
                }
                LogError.WriteEntry("Registration is no longer valid and should therefore be removed");
                DpapiUtility.ResetCustomerKey();
                DpapiUtility.ResetRegistration();
            }
            else
            {
                // Goes through the parameterless constructor, which fetches the default
                // registration again rather than reusing the one checked above.
                result = new AgentIdentity();
            }
            return result;            
        }

        public static String GetUserAgentString()
        {
            // Current must be assigned first; when it is null, reading AgentVersion throws
            // NullReferenceException.
            return "EvritroPrintAgent/" + AgentIdentity.Current.AgentVersion;
        }

        void Init(Guid agentId, CustomerKey customerKey)
        {
            Customer = customerKey.Customer;

            AgentId = agentId.ToString();

            //For the time being the customer key is used as the consumer key
            ConsumerKey = customerKey.CustomerKey;
            // BinarySecret must be valid Base64; otherwise Convert.FromBase64String throws
            // FormatException and the constructor fails.
            ConsumerSecret = Convert.FromBase64String(customerKey.BinarySecret);
            HasSitePassword = false;
            CustomerDisplayName = customerKey.CustomerDisplayName;
        }

        public String Customer
        {
            get
            {
                return this.customer;
            }
            private set
            {
                this.customer = value;
            }
        }
        public String CustomerDisplayName
        {
            get
            {
                return this.customerDisplayName;
            }
            private set
            {
                this.customerDisplayName = value;
            }
        }
        public String AgentId
        {
            get
            {
                return this.agentId;
            }
            private set
            {
                this.agentId = value;
            }
        }
        public String AgentVersion
        {
            get
            {
                // Computed on each read from the executing assembly's file version info rather
                // than stored.
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
        }

        public String ConsumerKey
        {
            get
            {
                return this.consumerKey;
            }
            private set
            {
                this.consumerKey = value;
            }
        }
        public byte[] ConsumerSecret
        {
            get
            {
                return this.consumerSecret;
            }
            private set
            {
                this.consumerSecret = value;
            }
        }
        public bool HasSitePassword
        {
            get { return this.hasSitePassword; }
            private set { this.hasSitePassword = value; }
        }
    }
}
