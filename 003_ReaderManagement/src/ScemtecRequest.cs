/*
 * Bundles a request object, its type and optional detail arguments into one holder.
 */
using System;

namespace ReaderManagement
{
    public class ScemtecRequest
    {
        public ScemtecRequest(object request, ScemtecRequestType requestType, params object[] requestDetails)
        {
            Request = request;
            RequestType = requestType;
            // An explicit null for the params array becomes an empty array, so RequestDetails is
            // never null after construction.
            if (requestDetails == null)
                RequestDetails = new Object[] { };
            else
                RequestDetails = requestDetails;
        }
        


        public object Request { get; set; }

        public ScemtecRequestType RequestType { get; set; }

        public object[] RequestDetails { get; private set; }
    }
}
