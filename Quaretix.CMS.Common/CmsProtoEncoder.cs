/*
 * Abstract contract for writing protocol messages, with Prepare, Write, Flush, Close and Dispose
 * steps.
 */
using System;

namespace Quaretix.CMS.Common
{
	public abstract class CmsProtoEncoder: IDisposable
	{
		public abstract void Write(IMessage msg);

		public abstract void Prepare();
		public abstract void Close();
		public abstract void Dispose();

		public abstract void Flush();
	}
}
