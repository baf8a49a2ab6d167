using System.Security.Cryptography;
using System.Xml;
using CyviVia.Provisioning.Data;
using System;
using System.Runtime.InteropServices;

namespace CyviVia.Provisioning.Business
{
    #region DefaultConverter classes

    /// <summary>
    /// XML_ActionConverter is to handle the action xml inheritant Converter class type.
    /// The class has 4 functions which are ConvertActionParametersXml, ConvertActionXml, getCurrentXMLVersion and 
    /// ConvertActionXmlWhenOnlyParametersNeedsToBeModified
    /// </summary>
    public class XML_ActionConverter : IXML_ActionConverter
    {
        /// <summary>
        /// next would only be initialized when there are two or more actions which has old xml version to convert
        /// if only one action needs to convert the next would be NULL, which the program doesn't use this variable at all
        /// and only the factory would exist. 
        /// </summary>
        public IXML_ActionConverter next;
        /// <summary>
        /// IXMLFactory2_ActionConverter which would has many derivated classes for each different action
        /// on why this variable is needed see the comment on referenced class
        /// </summary>
        public IXMLFactory2_ActionConverter factory;

        #region Converter virtual functions

        /// <summary>
        /// Convert the action parameters portion of the xml, which is pass as the reference from ConvertActionXml function
        /// of this class. The program always call the first converter's ConvertActionXml function. In default design of the converter
        /// the base class would always loop until the available "next" is not exist. In children class is that if the condition meats 
        /// it would call the converter to change any of the characteristic specific to each action and then call the base (this) class
        /// iConvertActionParametersXml function to loop until "next" instance has been called.
        /// </summary>
        /// <param name="parameters">reference parameter to catch the action parameter portion of the xml</param>
        /// <param name="err">reference to the error class if error has happen when converting, error handling is not yet implement</param>
        /// <returns>true if conversion success</returns>
        public virtual bool ConvertActionParametersXml(ref string parameters, ref PError err )
        {
            // The base step changes nothing; it only passes the text to the next converter in the
            // chain.
            bool returnStatus = true;

            // if there is error just stop or proceed with the next iteration
            if ( returnStatus == true && this.next != null )
                returnStatus = next.ConvertActionParametersXml(ref parameters, ref err );

            // return the status of the function
            return returnStatus;
        }

        /// <summary>
        /// Convert the action full portion of the xml, which is pass as the reference from ConvertActionXml function
        /// of this class. The program always call the first converter's ConvertActionXml function. In default design of the converter
        /// the base class would always loop until the available "next" is not exist. In children class is that if the condition meats 
        /// it would call the converter to change any of the characteristic specific to each action and then call the base (this) class
        /// iConvertActionParametersXml function to loop until "next" instance has been called.
        /// </summary>
        /// <param name="actionXml">reference parameter to catch the action full portion of the xml</param>
        /// <param name="err">reference to the error class if error has happen when converting, error handling is not yet implement</param>
        /// <returns>true if conversion success</returns>
        public virtual bool ConvertActionXml(ref string actionXml, ref PError err )
        {
            // Same chaining as the parameters pass: no change here, just hand off to the next
            // converter.
            bool returnStatus = true;

            // if there is error just stop or proceed with the next iteration
            if ( returnStatus == true && this.next != null )
                returnStatus = next.ConvertActionXml(ref actionXml, ref err );

            // return the status of the function
            return returnStatus;
        }

        /// <summary>
        /// This function is defined to get what the latest XML Version for the action is. so for example If the ACTION_TYPE_DEVICE_NAME_PROMP
        /// currently on version 8.7.1 then the action which version command = "7" included the user which wants to convert
        /// which has version command = "6" then they can make any action which currently 8.7.1 and converted from 7 to 6 to convert
        /// into version "7".
        /// </summary>
        /// <returns>the latest XML version for the corresponding action, the config is done in the Factory class</returns>
        public int getCurrentXMLVersion( )
        {
            // if the is no factory then the class is inheritting the base class, which would return 0
            // for every action that is not implemented - and _NOT_ defined
            // other class has to define with change whether in the factory or the base ctor 
            if ( this.factory == null )
                return 0;

            // return the config which is in the factory class associate to the instance of the converter class
            return this.factory.getCurrentXMLVersion( );
        }

        /// <summary>
        /// Function ConvertActionXmlWhenOnlyParametersNeedsToBeModified functions to call the converter when only the parameters portion
        /// of the XML is changed. Such as ACTION_TYPE_SET_BIOS_IMAGE version 8.8.1 changes both of the portion of the xml. so
        /// this function is not used in the converter class in the ACTION_TYPE_SET_BIOS_IMAGE, but would be used by another class
        /// who only need to change their action parameters.
        /// This function uses reference to change the "paramters" section of the xml
        /// </summary>
        /// <param name="actionXml">reference parameters portion of the xml</param>
        /// <param name="err">catch the error parameters, not implemented in the product yet</param>
        /// <returns>true if success, the program doesn't check for fail function call</returns>
        public bool ConvertActionXmlWhenOnlyParametersNeedsToBeModified( ref string actionXml, ref PError err )
        {
            // initialize the return variable to true as it is defined to return true by default, the program doesn't check for 
            // the return of the call to parameter
            bool returnStatus = true;
            // load the action xml into XML document
            XmlNode actionsNode = XMLFactory_ActionConverter.getXmlNode( actionXml, "action", ref err );
            // if failed to get the node
            if (actionsNode == null )
                return false;
            // loop for all the child nodes until the parameters node is found
            foreach( XmlNode subActionsNode in actionsNode )
            {
                // if found the parameters node
                if ( subActionsNode.Name == "parameters")
                {
                    // Only the first parameters child is converted because the loop breaks after
                    // it.
                    string szTempXml = subActionsNode.OuterXml;

                    // convert the parameters portion
                    returnStatus = this.ConvertActionParametersXml( ref szTempXml, ref err );
                    // if conversion fails, just exit
                    if ( returnStatus == false )
                        return false;
                    // modify the xmldoc insteaed of the argument parameters
                    // for the purpose of keeping the program flow of base class ConvertActionXml while not to change
                    // entire code
                    XmlDocument coreDoc = new XmlDocument();
                    // The converted text must parse as XML with a single root, otherwise LoadXml
                    // throws instead of returning false.
                    coreDoc.LoadXml(szTempXml);
                    XmlNode coreNode = coreDoc.DocumentElement;
                    // Only the inner content is copied back, so the existing parameters element
                    // and its attributes stay in place.
                    subActionsNode.InnerXml = coreNode.InnerXml;
                    break;
                }
            }
            // save the xmldoc back into actionXml
            actionXml = actionsNode.OuterXml;
            // call the base class to catch the next converter and go into the loop to convert all the rest
            // converters, if the program fails to find the converted it would call base class function to catch
            // the next, and then return true and the program exit the loop
            if ( returnStatus == true && this.next != null )
                returnStatus = next.ConvertActionXml( ref actionXml, ref err );

            // return the status of the function
            return returnStatus;        
        }

        #endregion
    }
    #endregion            
}
