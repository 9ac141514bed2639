/*
 * Creates MVC controllers by asking the current dependency resolver for the controller type,
 * returning null when no type was matched or the resolver cannot build it.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;

namespace synchronizer.Unity
{
    public class UnityControllerFactory : DefaultControllerFactory
    {
        protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
        {
            IController controller = null;

            if (null != controllerType)
            {
                controller = DependencyResolver.Current.GetService(controllerType) as IController;
            }

            return controller;
        }
    }
}
