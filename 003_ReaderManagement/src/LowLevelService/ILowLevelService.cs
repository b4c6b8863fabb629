using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ReaderManagement.LowLevelService
{
	/// <summary>
	/// Interface for a bi-directional WCF dispatcher to listen for backward calls (server to
	/// client) on a bi-directional WCF proxy.
	/// </summary>
	/// <remarks>
	/// To receive backward calls from ILowLevelService this interface has to be implemented.
	/// In addition the class has to be marked with the CallbackBehaviorAttribute 
	/// (C#: [CallbackBehavior]).
	/// </remarks>
	/// <seealso cref="ILowLevelService"/>
	[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
	public interface ILowLevelServiceCallback
	{
		/// <summary>
		/// Method called, if an object was created on the server.
		/// </summary>
		/// <param name="sControlUnit">Name of created object.</param>
		/// <remarks>
		/// Using bi-directional WCF proxy this method will be called back from the server to
		/// indicate, that an object was created.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/OnCreateNotice")]
		void OnCreateNotice(string sControlUnit);
		/// <summary>
		/// Method called, if an object was deleted on the server.
		/// </summary>
		/// <param name="sControlUnit">Name of deleted object.</param>
		/// <remarks>
		/// Using bi-directional WCF proxy this method will be called back from the server to
		/// indicate, that an object was deleted.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/OnDestroyNotice")]
		void OnDestroyNotice(string sControlUnit);
		/// <summary>
		/// Method called, if at least one element of object has been changed on the
		/// server.
		/// </summary>
		/// <param name="sControlUnit">Name of changed (at least one element) object.</param>
		/// <param name="sChanges">
		/// List of all elements of object, which value has been changed.
		/// </param>
		/// <param name="sOldValues">
		/// List of all element values of object, which value has been changed before the 
		/// change had happened.
		/// </param>
		/// <param name="sNewValues">
		/// List of all element values of object, which value has been changed. In a string
		/// <c>sChanges</c> are stored the names of elements, in a string <c>sOldValues</c>
		/// there are stored old values of elements and in a string <c>sNewValues</c> there
		/// are stored new values of elements of object.
		/// </param>
		/// <remarks>
		/// Using bi-directional WCF proxy this method will be called back from the server to
		/// indicate, that at least one element of an object has been changed.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/OnChangeNotice")]
		void OnChangeNotice(string sControlUnit, string[] sChanges, string[] sOldValues,
			string[] sNewValues);
		/// <summary>
		/// Callback method called, if the result for asynchronous read of element values of
		/// object is available.
		/// </summary>
		/// <param name="sControlUnit">Name of object read asynchronously.</param>
		/// <param name="sObjects">
		/// List of all elements read from object in asynchronous mode.
		/// </param>
		/// <param name="sValues">
		/// List of all element values read from object in asynchronous mode. In a string
		/// <c>sObjects</c> are stored the names of elements and in a string <c>sValues</c>
		/// there are stored the values of the read elements.
		/// </param>
		/// <param name="nElement">
		/// Number of read by asynchronous mode element values of an object.
		/// </param>
		/// <param name="nCount">Number of elements read by asynchronous mode of an object.</param>
		/// <param name="oLink">
		/// Reference to an object needed for asynchrony. <c>oLink</c> argument of 
		/// Common_GetAsync is returned in this argument by bi-directional WCF
		/// proxy back to the client application.
		/// </param>
		/// <remarks>
		/// Using bi-directional WCF proxy this method will be called back from the server to
		/// indicate, that the read of element values of an object (in asynchronous mode) is
		/// ready and the result is available in <c>sObjects</c>, <c>sValues</c>, <c>nElement
		/// </c> and <c>nCount</c> parameters.
		/// </remarks>
		[ServiceKnownType(typeof(string[]))]
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/OnAsyncGetReply")]
		void OnAsyncGetReply(string sControlUnit, string[] sObjects, string[] sValues,
			int nElement, int nCount, object oLink);
		/// <summary>
		/// Function available to indicate that the object is still in use.
		/// </summary>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/OnFloatingNotice")]
		void OnFloatingNotice(string sControlUnit, int nFloatingTime);
	}

	/// <summary>
	/// Contract declaration of the Low level WCF service as session based.
	/// </summary>
	/// <remarks>
	/// This interface is setup as bi-directional service in addition to the session support. Bi-
	/// directional services allow to send data from server back to client using callback.
	/// To use callback there should be implemented <see cref="ILowLevelServiceCallback"/>.
	/// </remarks>
	/// <seealso cref="ILowLevelServiceCallback"/>
	[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
	[ServiceContract
		(ConfigurationName = "LowLevelService.ILowLevelService",
		SessionMode = SessionMode.Required,
		CallbackContract = typeof(ILowLevelServiceCallback))]
	public interface ILowLevelService
	{
		/// <summary>
		/// Function configures a object or a list of objects.
		/// </summary>
		/// <param name="sHostAddress">
		/// Name of object to be configured or name of configuration file to be opened.
		/// </param>
		/// <param name="sTemplate">
		/// Class name of objects to be configurated or empty if configuration file is specified as 
		/// object.
		/// </param>
		/// <param name="sParameter">List of parameters or selection of elements to be read.</param>
		/// <returns>Returns the result of last executed action.</returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Config", ReplyAction = "http://tempuri.org/ILowLevelService/Common_ConfigResponse")]
		int Common_Config(string sHostAddress, string sTemplate, string[] sParameter);
		/// <summary>
		/// Method to write value to element of a object.
		/// </summary>
		/// <param name="sControlUnit">Name of the object.</param>
		/// <param name="sElement">Name of element.</param>
		/// <param name="sValue">Value of element.</param>
		/// <returns>Returns the result of last executed action.</returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Set", ReplyAction = "http://tempuri.org/ILowLevelService/Common_SetResponse")]
		int Common_Set(string sControlUnit, string sElement, string sValue);
		/// <summary>
		/// Method to read several elements values of a object.
		/// </summary>
		/// <param name="sControlUnit">Name of the object.</param>
		/// <param name="sElement">List of element names.</param>
		/// <remarks>
		/// In list <c>sElement</c> one or more names can be specified. The return parameter is a
		/// list containing all values in the same order as the element names in input list. If 
		/// one of the elements has a size larger than one, all data are returned in one string 
		/// separated with commas.
		/// </remarks>
		/// <returns>Returns a list of requested property values.</returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Get", ReplyAction = "http://tempuri.org/ILowLevelService/Common_GetResponse")]
		string[] Common_Get(string sControlUnit, string[] sElement);
		/// <summary>
		/// Method for reading element values of a object in asynchronous mode (which means, that a 
		/// returning result is made in defined by callback method).
		/// </summary>
		/// <param name="sControlUnit">Name of the object.</param>
		/// <param name="sElement">List of element names.</param>
		/// <param name="oLink">Object required for asynchrony.</param>
		/// <remarks>
		/// The return results are transmitted to client via callback method defined in the client.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/Common_GetAsync")]
		[ServiceKnownType(typeof(string[]))]
		void Common_GetAsync(string sControlUnit, string[] sElement, object oLink);
		/// <summary>
		/// Method to read element values of a object in asynchronous mode, identical due to
		/// selection to other method (<see cref="Common_GetAsync"/>).
		/// </summary>
		/// <param name="sControlUnit">Name of the object.</param>
		/// <param name="sElement">List of elements.</param>
		/// <param name="oLink">Object required for asynchrony.</param>
		/// <param name="sCondition">Was created only for selection of list of tables.</param>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_GetAsyncWithFilter", ReplyAction = "http://tempuri.org/ILowLevelService/Common_GetAsyncWithFilterResponse")]
		[ServiceKnownType(typeof(string[]))]
		bool Common_GetAsyncWithFilter(string sControlUnit, string[] sElement, object oLink,
			string sCondition);
		/// <summary>
		/// Function to insert a time marker from client user test program into the logging file of
		/// the server.
		/// </summary>
		/// <param name="sControlUnit">Name of object for which the marker is indicated.</param>
		/// <param name="nValue">
		/// If the value is not zero, then a time difference in ms is printed.
		/// </param>
		/// <remarks>
		/// Notes, that with this method only logging is possible.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/Common_SetMarker")]
		void Common_SetMarker(string sControlUnit, int nValue);
		/// <summary>
		/// Function to create a user log entry in the server log file.
		/// </summary>
		/// <param name="sControlUnit">Name of object for which the marker is indicated.</param>
		/// <param name="sText">Additional text to be inserted as user message.</param>
		/// <remarks>
		/// Notes, that with this method only logging is possible.
		/// </remarks>
		[OperationContract(IsOneWay = true, Action = "http://tempuri.org/ILowLevelService/Common_SetUserMessage")]
		void Common_SetUserMessage(string sControlUnit, string sText);
		/// <summary>
		/// Function to subscribe the client program to changes of values and to create and 
		/// destroy the objects of all tables of the object database.
		/// </summary>
		/// <returns>
		/// Returns "True" if the subscribing of changes is done and "False" if not.
		/// </returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Subscribe", ReplyAction = "http://tempuri.org/ILowLevelService/Common_SubscribeResponse")]
		bool Common_Subscribe();
		/// <summary>
		/// Function to subscribe the client program to changes of values and to create and 
		/// destroy the objects of all elements of the object database.
		/// </summary>
		/// <param name="sCondition">
		/// List with a combination of conditional functions, separated by ";". Separation by
		/// "," inside of one condition to achieve a more complex condition.
		/// </param>
		/// <returns>
		/// Returns "True" if the condition is true and "False" if not.
		/// </returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_SubscribeFilter", ReplyAction = "http://tempuri.org/ILowLevelService/Common_SubscribeFilterResponse")]
		bool Common_SubscribeFilter(string sCondition);
		/// <summary>
		/// Method to unsubscribe the client program from changes of values and from creating and
		/// destroying the objects of all tables of the object database.
		/// </summary>
		/// <returns>
		/// Returns "True" if the unsubscribing of changes is done and "False" if not.
		/// </returns>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Unsubscribe", ReplyAction = "http://tempuri.org/ILowLevelService/Common_UnsubscribeResponse")]
		bool Common_Unsubscribe();
		/// <summary>
		/// Function messaging to server that client is in service.
		/// </summary>
		[OperationContract(Action = "http://tempuri.org/ILowLevelService/Common_Ping", ReplyAction = "http://tempuri.org/ILowLevelService/Common_PingResponse")]
		uint Common_Ping();
	}
}
