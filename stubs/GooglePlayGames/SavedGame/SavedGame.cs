// Stand-in for the Google Play Games plugin's saved-game API (GooglePlayGames.BasicApi.SavedGame):
// the client interface, its metadata and statuses, and the client used while nobody is signed in,
// which answers every call with an authentication error and no save.
using System;
using System.Collections.Generic;

namespace GooglePlayGames.BasicApi.SavedGame
{
	public enum SavedGameRequestStatus
	{
		Success,
		AuthenticationError
	}

	public enum SelectUIStatus
	{
		SavedGameSelected,
		AuthenticationError
	}

	public enum ConflictResolutionStrategy
	{
		UseLongestPlaytime
	}

	public interface ISavedGameMetadata
	{
		string Filename { get; }

		DateTime LastModifiedTimestamp { get; }
	}

	public interface ISavedGameClient
	{
		void FetchAllSavedGames(DataSource source, Action<SavedGameRequestStatus, List<ISavedGameMetadata>> callback);

		void OpenWithAutomaticConflictResolution(string filename, DataSource source, ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> callback);

		void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData, Action<SavedGameRequestStatus, ISavedGameMetadata> callback);

		void ShowSelectSavedGameUI(string uiTitle, uint maxDisplayedSavedGames, bool showCreateSaveUI, bool showDeleteSaveUI, Action<SelectUIStatus, ISavedGameMetadata> callback);
	}

	// What a commit would change in a save's metadata; no save is ever committed here, so it keeps
	// nothing.
	public class SavedGameMetadataUpdate
	{
		SavedGameMetadataUpdate()
		{
		}

		public class Builder
		{
			public Builder WithUpdatedDescription(string description)
			{
				return this;
			}

			public SavedGameMetadataUpdate Build()
			{
				return new SavedGameMetadataUpdate();
			}
		}
	}

	class SignedOutSavedGameClient : ISavedGameClient
	{
		public void FetchAllSavedGames(DataSource source, Action<SavedGameRequestStatus, List<ISavedGameMetadata>> callback)
		{
			callback(SavedGameRequestStatus.AuthenticationError, new List<ISavedGameMetadata>());
		}

		public void OpenWithAutomaticConflictResolution(string filename, DataSource source, ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> callback)
		{
			callback(SavedGameRequestStatus.AuthenticationError, null);
		}

		public void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData, Action<SavedGameRequestStatus, ISavedGameMetadata> callback)
		{
			callback(SavedGameRequestStatus.AuthenticationError, null);
		}

		public void ShowSelectSavedGameUI(string uiTitle, uint maxDisplayedSavedGames, bool showCreateSaveUI, bool showDeleteSaveUI, Action<SelectUIStatus, ISavedGameMetadata> callback)
		{
			callback(SelectUIStatus.AuthenticationError, null);
		}
	}
}
