/*
 * Keeps battle results in a binary file and uploads them to the meta server one at a time. The
 * nested Sender reads the whole file into memory, sends the first entry, and on each reply either
 * drops that entry and sends the next or stops. Stopping writes whatever is still unsent back to
 * the file. Adding a result first stops any upload in progress, then re-reads the file, appends
 * the result and rewrites the file, so the file and the uploader never hold separate copies of the
 * list at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Network;
using Network.Client;
using Shared;
using Shared.BinarySerializer;
using static Shared.Battle.Common;
using Common.MetaGame;
using Shared.Meta;
using Shared.Protocol;


namespace Client {
	public class BattleResultsStorage {
		public class BattleResults : IDataStruct {
			public struct BattleResultItem {
				public BattlePlayerResult[] PlayerResults;
				public BattleType BattleType;

				public BattleResultItem( BattlePlayerResult[] playerResults, BattleType battleType)
				{
					PlayerResults = playerResults;
					BattleType = battleType;
				}
			}
			/// <summary>
			/// Created on the first AddResult or on reading a nonzero count, so a fresh or empty
			/// instance reports Count 0 without allocating.
			/// </summary>
			private List<BattleResultItem> battles = null;

			public BattleResults() 
			{}

			public int Count
			{
				get { return battles == null ? 0 :  battles.Count; }
			}

			public BattleResultItem BattleResult(int i)
			{
				return battles[i];
			}

			public void AddResult(BattleResultItem battleResult)
			{
				if (battles == null)
				{
					battles = new List<BattleResultItem>();
				}
				battles.Add(battleResult);
			}

			/// <summary>
			/// Callers use this only after Count &gt; 0, which guarantees the list exists.
			/// </summary>
			public void RemoveResult(int i)
			{
				battles.RemoveAt(i);
			}

			/// <summary>
			/// The stream holds an int count, then for each entry its player result array followed
			/// by the battle type as an int.
			/// </summary>
			public bool Serialize( IBinarySerializer dst) {
				if (dst.isReader()) {
					int n = 0;
					dst.Add(ref n);
					// A stored count of zero leaves the list null, which Count reports as 0.
					if (n > 0)
					{
						battles = new List<BattleResultItem>(n);
						for (var iter = 0; iter < n; ++iter)
						{
							BattlePlayerResult[] playerResults = null;
							dst.Add<BattlePlayerResult>( ref playerResults);
							int battleType = 0;
							dst.Add(ref battleType);
							battles.Add(new BattleResultItem(playerResults, (BattleType)battleType));
						}
					}
				}
				else {
					int count = battles == null ? 0 : battles.Count;
					dst.Add(ref count);
					if (battles != null) {
						for (int i = 0; i < count; ++i)
						{
							BattlePlayerResult[] playerResults = battles[i].PlayerResults;
							dst.Add<BattlePlayerResult>(ref playerResults);
							int battleType = (int) battles[i].BattleType;
							dst.Add(ref battleType);
						}
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Holds the in-memory queue only while an upload runs; a non-null results field means
		/// sending is active.
		/// </summary>
		class Sender : INetworkResponseListener
		{
			private BattleResultsStorage storage;

			private BattleResults results;
			private MetaNetwork meta;
			private bool shouldCancel;

			private Action postCancelAction;

			public Sender(BattleResultsStorage s)
			{
				storage = s;
			}

			public void SendAll(MetaNetwork meta)
			{
				// A restart first persists the unsent remainder so the old queue's pending reply
				// cannot act on the new one.
				if (results != null)
				{
					stopSend();
				}
				shouldCancel = false;
				this.meta = meta;
				results = storage.read();
				sendIteration();
			}

			/// <summary>
			/// With no active upload the post action runs at once; otherwise it waits until the
			/// next reply reaches stopSend.
			/// </summary>
			public void Stop(Action postAction)
			{
				if (results != null)
				{
					shouldCancel = true;
					postCancelAction += postAction;
				}
				else if (postAction != null)
				{
					postAction();
				}
			}

			private void stopSend()
			{
				storage.write(results);
				results = null;
				if (postCancelAction != null)
				{
					postCancelAction();
					postCancelAction = null;
				}
			}
			
			private void sendIteration()
			{
				// A cancel request is honoured only between sends, after the pending reply has
				// removed or kept its entry.
				if (!shouldCancel && results.Count > 0)
				{
					var res = results.BattleResult(0);
					var sendReq = new SaveAsyncBattleResultRequest(res.BattleType, res.PlayerResults);
					var msg = meta.SendQuery(MetaCommand.ARENA, (int)ArenaMessages.SAVE_ASYNC_BATTLE_RESULT, sendReq, this, showProgress: false);
					if (msg != null)
					{
						// Replies that arrive after a restart see a different results object and
						// are ignored.
						var current = results;
						msg.ResponseHandler(response => {
							if (results != current)
							{
								return;
							}
							switch (response.ResponseState)
							{
								case Error.OK:
									results.RemoveResult(0);
									sendIteration();
									break;

								// A rejected entry is dropped rather than retried, so it cannot
								// block the entries behind it.
								case Error.BAD_REQUEST:
									Log.e("Send Battle Result Bad Request");
									results.RemoveResult(0);
									sendIteration();
									break;
								case Error.SERVER_ERROR:
								default:
									Log.e("Send Battle Result {0}", response.ResponseState);
									// Any other error keeps the current entry and all later ones
									// in the file for the next SendAll.
									stopSend();
									break;
							}
						});
					}
					else
					{
						stopSend();
					}

				}
				else
				{
					stopSend();
				}
			}
		}

		private Sender sender;
		private string pathToStorage;
		private static string PATH_TO_STORAGE = Path.Combine(PersistentDataPath.persistentDataPath, "BattleResults.bytes");

		public BattleResultsStorage() : this(PATH_TO_STORAGE)
		{
		}

		public BattleResultsStorage(string path)
		{
			this.pathToStorage = path;
			this.sender = new Sender(this);
		}

		public void AddResultAndSave(BattlePlayerResult[] onlyPlayerResults, BattleType battleType)
		{
			try
			{
				// When an upload is active this runs only after the upload stops and saves its
				// remainder, so the file read here is up to date.
				sender.Stop(() =>
				{
					var readed = read();
					// Caps the file at 5000 entries; further results are discarded while uploads
					// keep failing.
					if (readed.Count < 5000)
					{
						readed.AddResult(new BattleResults.BattleResultItem(onlyPlayerResults, battleType));
					}
					else
					{
						Log.e("Upload of battle results is broken for a long time");
					}
					write(readed);
				});
			}
			catch (Exception e)
			{
				Log.e( "Can't save battle results :( {0}", e);
			}
		}

		private BattleResults read()
		{
			BattleResults results = new BattleResults();
			try
			{
				if (File.Exists(pathToStorage))
				{
					var bytes = File.ReadAllBytes(pathToStorage);
					var dataDeserializer = DataStreamReader.ThreadInstance(bytes, 0);
					results.Serialize( dataDeserializer);
				}
			}
			catch (Exception e)
			{
				// On a read error, any entries deserialized before the failure are still returned.
				Log.e("{0}", e);
			}
			return results;
		}

		private void write(BattleResults battleResults)
		{
			var byteSrc = new DataStreamWriter();
			battleResults.Serialize(byteSrc);
			var byteDatas = byteSrc.GetByteData();
			File.WriteAllBytes(pathToStorage, byteDatas);
		}

		public void SendBattleResults(MetaNetwork meta)
		{
			if (meta != null) 
			{
				sender.SendAll (meta);
			}
		}

		public void StopSend()
		{
			sender.Stop(null);
		}
	}
}
