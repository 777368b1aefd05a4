/*
 * Takes a snapshot of an Active Directory user or group entry's attribute values for IUserInfo
 * readers. Create accepts only entries whose schema class is user or group and returns null
 * otherwise. The constructor takes the attribute definitions for the default language from
 * AttribCache, and BuildNonNullVec copies the first value of each property into a dictionary and
 * records which defined attributes carry a value. The indexers read only that dictionary, so later
 * directory changes are not seen. UserInfoAttribCollection exposes the attribute lists, filtered
 * to attributes marked as common.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using ActiveDs;
using Cobra.Security;

namespace Cobra.UsersInfo
{
	#region UserInfo
	
	internal class ADUserInfo:IUserInfo
	{
		private IUserInfoAttrib[] _attribArr;	  	  //Attribute die in AD vorhanden sind
		private IUserInfoAttrib[] _attribArrNonNull;  //Attribute die auch einen Wert besitzen
		/// <summary>
		/// Erstellt eine UserInfo aus einem ADS-UserInfo-Objekt
		/// </summary>
		/// <param name="dsInfoObject"></param>
		/// <returns></returns>
		public static IUserInfo Create(IADs dsInfoObject)
		{
			// A null ADSI object gives null; otherwise it is wrapped in a DirectoryEntry and
			// checked like any entry.
			if (dsInfoObject == null)
				return null; 
			return Create(new DirectoryEntry(dsInfoObject));
		}
	
		/// <summary>
		/// Erstellt eine UserInfo aus einem AD-Entry-Objekt
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public static IUserInfo Create(DirectoryEntry entry)
		{
			if (entry == null)
				return null; 

		    if (entry.SchemaClassName == "user")
				return new ADUserInfo(entry); 

		    if (entry.SchemaClassName == "group")
				return new ADUserInfo(entry); 

		    return null;
		}//Create

		/// <summary>
		/// Property name to its first value, filled once in BuildNonNullVec; keys are compared
		/// case-sensitively.
		/// </summary>
		private readonly Dictionary<string, object> _UserAttributValues = new Dictionary<string, object>();
	
		ADUserInfo(DirectoryEntry entry)
		{
			_attribArr = AttribCache.GetAttribs(entry, _language);
			BuildNonNullVec(entry);
		}//ADUserInfo

	    void BuildNonNullVec(DirectoryEntry localEntry)
		{
			ArrayList nonNullAttribs = new ArrayList();
			
			var propertyNames = new string[localEntry.Properties.PropertyNames.Count];
			localEntry.Properties.PropertyNames.CopyTo(propertyNames, 0);
			// The names are sorted so that Array.BinarySearch below can find attribute names; both
			// use the same default string comparison.
			Array.Sort(propertyNames);
			foreach (var propertyName in propertyNames)
			{
				try
				{	
					// A property whose first value cannot be read is logged and left out of the
					// dictionary.
					this._UserAttributValues.Add(propertyName, localEntry.Properties[propertyName][0]);
				}
				catch (Exception ex)
				{
					SecurityResources.Log.Warn("Error reading Property " + propertyName, ex);
				}
			}

			foreach (IUserInfoAttrib userInfoAttributes in _attribArr)
			{
				try
				{
					// An attribute counts as non-null only if the entry lists it and its first
					// value is not null.
					if ((Array.BinarySearch(propertyNames, userInfoAttributes.Name) >= 0) &&  //Attrib vorhanden!!
						(localEntry.Properties[userInfoAttributes.Name][0] != null))	//Attrib hat auch einen Wert?!?
						nonNullAttribs.Add(userInfoAttributes);
				}
				catch (Exception ex2)
				{
					if (SecurityResources.Log.IsWarnEnabled)	SecurityResources.Log.Warn("Error on BuildNonNullVec / ", ex2);
				}
			}
			_attribArrNonNull = new IUserInfoAttrib[nonNullAttribs.Count];
			nonNullAttribs.CopyTo(_attribArrNonNull);
		}//BuildNonNullVec
		
		// Es werden nur AD Attrbiute gelesen
		public object this[string Name] 
		{
			get
			{
				try
				{
				    object retValue;
				    // A missing name yields null; a null name throws inside TryGetValue, which the
				    // catch logs before returning null.
				    _UserAttributValues.TryGetValue(Name, out retValue);
				    return retValue;
				}
				catch (Exception ex)
				{
					if (SecurityResources.Log.IsWarnEnabled)	SecurityResources.Log.Warn("Error on GetItem / ", ex);
				}
				return null;
			}//Get
		}//this

		object IUserInfo.this[IUserInfoAttrib Key] 
		{
			get{ return ( this[Key.Name]);}//Get
		}//this[]
	
		public IUserInfoAttribCollection AllAttributes 
		{
			get
			{
				if (_attribArr != null)
					return new UserInfoAttribCollection(this._attribArr);
				return null;
			}//Get
		}//AllAttributes
		
		public IUserInfoAttribCollection NonNullAttributes 
		{
			get
			{
				if (_attribArrNonNull != null)
					return new UserInfoAttribCollection(this._attribArrNonNull);
				return null;
			}//Get
		}//NonNullAttributes
		
		#endregion UserInfo
		
		#region UserInfoAttribCollection
		/// <summary>
		/// Language used to pick attribute definitions, read once from the "DefaultLang" resource.
		/// </summary>
		private static readonly string _language = SecurityResources.Res("DefaultLang");
		
		private class UserInfoAttribCollection :IUserInfoAttribCollection
		{
			private IUserInfoAttrib[] attribArr;
			public UserInfoAttribCollection(IUserInfoAttrib[] attribArr)
			{
				// Keeps only attributes whose Common is not None, so both AllAttributes and
				// NonNullAttributes expose common attributes only.
				ArrayList commonAttribs = new ArrayList();
				foreach (IUserInfoAttrib n in attribArr)
				{
					if (n.Common != CommonAttribute.None)
						commonAttribs.Add(n);
				}
				this.attribArr= new IUserInfoAttrib[commonAttribs.Count];
				commonAttribs.CopyTo(this.attribArr);
					
			}//ctor
			public System.Collections.IEnumerator GetEnumerator()
			{
				return attribArr.GetEnumerator();
			}//GetEnumerator
			
			public Object _NewEnum
			{
				get
				{
					return this.attribArr.GetEnumerator();
				}//Get
			}//_NewEnum

			public IUserInfoAttrib this[int Index]
			{ 
				get{ return this.attribArr[Index];}
			}//this[]

			public int Count{ get{ return this.attribArr.Length;}}

			/// <summary>
			/// Applies the same filter as the constructor to the current array.
			/// </summary>
			public void SelectCommonAttributes() 
			{
				ArrayList commonAttribs= new ArrayList();
				foreach (IUserInfoAttrib n in this.attribArr)
				{
					if (n.Common != CommonAttribute.None)
						commonAttribs.Add(n);
				}
				this.attribArr = new IUserInfoAttrib[commonAttribs.Count];
				commonAttribs.CopyTo(this.attribArr);
			}//SelectCommonAttributes
			public IUserInfoAttrib this[CommonAttribute attrib]
			{
				get
				{
					// Returns the first attribute with the requested Common value, or null when
					// none has it.
					foreach (IUserInfoAttrib n in this.attribArr)
						if (n.Common==attrib)
							return n;
					return null;
				}//get
			}//this[]
		}//UserInfoAttribCollection
	    #endregion UserInfoAttribCollection
	}//ADUserInfo
}//namespace
