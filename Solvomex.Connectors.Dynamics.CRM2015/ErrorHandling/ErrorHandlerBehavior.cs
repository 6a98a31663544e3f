/*
 * Configuration extension that lets the service config attach ErrorServiceBehavior by name.
 * CreateBehavior returns a new instance whenever WCF asks for one.
 */
using System;
using System.ServiceModel.Configuration;

namespace Solvomex.Connectors.Dynamics.CRM2015.ErrorHandling
{
    public class ErrorHandlerBehavior : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get
            {
                return typeof(ErrorServiceBehavior);
            }
        }

        protected override object CreateBehavior()
        {
            return new ErrorServiceBehavior();
        }
    }
}
