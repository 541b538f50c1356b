using System;
using System.Collections;

namespace OneClickRestore
{
	internal class TypeInstanceCache
	{
		Hashtable	cache			= new Hashtable();

		/// <summary>
		/// One instance per Type, created with its parameterless constructor on first request and
		/// reused after that.
		/// </summary>
		public object GetInstanceOfType(Type type){

			// take a peek at our internal caching mechanism
			object instance	= cache[type];

			// if we don't have an instance of this type in cache just create it and cache it
			if(instance == null){
				instance = Activator.CreateInstance(type);
				cache[type] = instance;
			}

			// return the object instance
			return instance;
		}
	}
}
