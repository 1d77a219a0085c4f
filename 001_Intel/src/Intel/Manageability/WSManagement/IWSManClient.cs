using System;
using System.Collections.Generic;
using Intel.Manageability.Cim;
using System.Xml;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// Provides access to a WS-Managment service with limited discoverability.
    /// </summary>
    public interface IWSManClient
    {
        /// <summary>
        /// Passes the request the to the WS-Management service and returns the result.
        /// Communicates with the AMT device using the Connection property.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="selectors">Keys that are used to identify a unique instance of the
        /// resource.</param>
        /// <param name="request">Input arguments for the method.</param>
        /// <returns>The output arguments of the method.</returns>
        XmlElement Invoke(Uri resourceUri, Uri actionUri, XmlElement request, IEnumerable<Key> selectors);

        /// <summary>
        /// Creates a new object on the WS-Management service.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="resource">The element that represents the instance that is being created.</param>
        /// <returns>A Reference to the newly created object.</returns>
        Cim.CimReference Create(Uri resourceUri, XmlElement resource);

        /// <summary>
        /// Deletes an instance of the management resource.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="selectors">Keys that are used to identify a unique instance of the
        /// resource.</param>
        void Delete(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Deletes an instance of the management resource.
        /// </summary>
        /// <param name="reference">A CimReference that identifies the resource instance to be deleted.</param>
        void Delete(CimReference reference);

        /// <summary>
        /// Obtains a set of instances of the management resource class.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <returns>A list of XML elements that are returned.</returns>
        XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Obtains a set of instances of the management resource class.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="options">The options for the Enumerate operation.</param>
        /// <returns>A list of XML elements that are returned.</returns>
        XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors, EnumerationOptions options);

        /// <summary>
        /// Retrieves an instance of a management resource.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="selectors">Keys that are used to identify a unique instance of the
        /// resource.</param>
        /// <returns></returns>
        XmlElement Get(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Retrieves an instance of a management resource.
        /// </summary>
        /// <param name="resource">A CimReference that identifies the resource instance to be retrieved.</param>
        /// <returns></returns>
        XmlElement Get(Cim.CimReference resource);

        /// <summary>
        /// Updates the values of an instance of a management resource.
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="content">Content that specifies the update information for the resource.</param>
        /// <param name="selectors">Keys that are used to identify a unique instance of the
        /// resource.</param>
        void Put(Uri resourceUri, XmlElement content, IEnumerable<Key> selectors);

        /// <summary>
        /// Places a subscription for a management resource instance and allows one or more objects to register in a Listener.
        /// Subscription can be for IndicationOccurrence or CimAlertSubscription
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="subscriptionParameters">Subscription information</param>
        /// <returns></returns>
        XmlElement Subscribe(Uri resourceUri, SubscribeInfo info);

        /// <summary>
        /// unplaces a subscription for a management resource instance and allows one or more objects to register in a Listener.
        /// Subscription can be for IndicationOccurrence or CimAlertSubscription
        /// </summary>
        /// <param name="resourceUri">The Uri of the resource.</param>
        /// <param name="subscriptionParameters">Subscription information</param>
        /// <returns></returns>
        void Unsubscribe(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Gets or sets the connection used to communicate with the AMT device.
        /// </summary>
        ConnectionInfo Connection
        {
            // Every request made through this client uses this connection, so changing it
            // redirects all later calls.
            get;
            set;
        }

        /// <summary>
        /// Identifies and obtains information about  an WS-Management implementation.
        /// </summary>
        /// <returns></returns>
        XmlElement Identify();
    }
}
