/*
 * Contract for a disposable client that sends messages and blocks to receive them.
 */
using System;

namespace Quaretix.CMS.Client
{
	using Quaretix.CMS.Common;

	internal interface ISyncClient : IDisposable
	{
		IMessage WaitForMessage();
		void Close();
		void Send(IMessage msg);
	}
}
