/*
 * Event data that carries a single message string. The string can only be set through the
 * constructor and is read back through the read-only Messages property.
 */
using System;

namespace CommonHelper
{
	//
	// 摘要:
	//     M2MqttMessagesEventArgs 类
	public class M2MqttMessagesEventArgs : EventArgs
	{
		/// <summary>
		/// Only the constructor assigns this field, so it never changes after construction.
		/// </summary>
		private string messages;

		//
		// 摘要:
		//     消息
		public string Messages
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return messages;
			}
		}

		//
		// 摘要:
		//     M2MqttMessagesEventArgs 类 构造
		//
		// 参数:
		//   messages:
		//     消息
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public M2MqttMessagesEventArgs(string messages)
		{
			this.messages = messages;
		}
	}
}
