/*
 * Maps localization terms to static properties: each nested class is a term category and each
 * property is a term in it. Reading a property returns the translation of the key made of
 * category, slash and name. Every accessor goes through Get, which passes the key to
 * LocalizationManager.GetTranslation. The lookup therefore runs again on each read, and nothing is
 * cached here. Callers write ScriptLocalization.errors.old_version_title instead of the literal
 * key.
 */
namespace I2.Loc
{
	/// <summary>
	/// The game's term accessors: each returns the translation of the term "category/name" from the terms file
	/// that LocalizationManager reads.
	/// </summary>
	public static class ScriptLocalization
	{
		/// <summary>
		/// This is the single path for every lookup. The key must match a term exactly, including
		/// case and the slash between category and name. It is public, so keys built at run time
		/// can be passed to it directly.
		/// </summary>
		public static string Get(string Term)
		{
			// Whatever GetTranslation returns is passed back unchanged; no fallback text is
			// supplied here.
			return LocalizationManager.GetTranslation(Term);
		}

		/// <summary>
		/// Category authorization_server_shutdown, with one term for notifications disabled and one
		/// for enabled.
		/// </summary>
		public static class authorization_server_shutdown
		{
			/// <summary>
			/// The literal key, not the property name, is what gets looked up. Renaming a property
			/// leaves the lookup unchanged, and a new term needs both a property and its key.
			/// </summary>
			public static string notifications_disabled { get { return Get("authorization_server_shutdown/notifications_disabled"); } }
			public static string notifications_enabled { get { return Get("authorization_server_shutdown/notifications_enabled"); } }
		}

		/// <summary>
		/// Category common: captions for the cancel, ok and retry buttons.
		/// </summary>
		public static class common
		{
			public static string cancel_button_text { get { return Get("common/cancel_button_text"); } }
			public static string ok_button_text { get { return Get("common/ok_button_text"); } }
			public static string retry_button_text { get { return Get("common/retry_button_text"); } }
		}

		/// <summary>
		/// Category errors: each term is one half of a pair sharing a stem, one ending in _title
		/// and one in _text, apart from the two noted below.
		/// </summary>
		public static class errors
		{
			/// <summary>
			/// For example, reading errors.account_deleted_text calls Get with
			/// "errors/account_deleted_text" and returns the translation held for that key.
			/// </summary>
			public static string account_deleted_text { get { return Get("errors/account_deleted_text"); } }
			public static string account_deleted_title { get { return Get("errors/account_deleted_title"); } }
			public static string battleserver_connection_failed_text { get { return Get("errors/battleserver_connection_failed_text"); } }
			public static string battleserver_connection_failed_title { get { return Get("errors/battleserver_connection_failed_title"); } }
			public static string cant_complete_request_text { get { return Get("errors/cant_complete_request_text"); } }
			public static string cant_complete_request_title { get { return Get("errors/cant_complete_request_title"); } }
			/// <summary>
			/// cant_complete_send_text and cant_send_request_title are the one pair here whose
			/// stems differ, so a caller names each in full rather than swapping a suffix.
			/// </summary>
			public static string cant_complete_send_text { get { return Get("errors/cant_complete_send_text"); } }
			public static string cant_send_request_title { get { return Get("errors/cant_send_request_title"); } }
			public static string http_not_found_text { get { return Get("errors/http_not_found_text"); } }
			public static string http_not_found_title { get { return Get("errors/http_not_found_title"); } }
			public static string incorrect_data_text { get { return Get("errors/incorrect_data_text"); } }
			public static string incorrect_data_title { get { return Get("errors/incorrect_data_title"); } }
			public static string network_busy_text { get { return Get("errors/network_busy_text"); } }
			public static string network_busy_title { get { return Get("errors/network_busy_title"); } }
			/// <summary>
			/// old_version_title and old_version_text are looked up separately, so each needs its
			/// own entry in the terms file.
			/// </summary>
			public static string old_version_text { get { return Get("errors/old_version_text"); } }
			public static string old_version_title { get { return Get("errors/old_version_title"); } }
			public static string player_already_exists_text { get { return Get("errors/player_already_exists_text"); } }
			public static string player_already_exists_title { get { return Get("errors/player_already_exists_title"); } }
			public static string player_incorrect_name_text { get { return Get("errors/player_incorrect_name_text"); } }
			public static string player_incorrect_name_title { get { return Get("errors/player_incorrect_name_title"); } }
			public static string player_not_found_text { get { return Get("errors/player_not_found_text"); } }
			public static string player_not_found_title { get { return Get("errors/player_not_found_title"); } }
			public static string server_connection_failed_text { get { return Get("errors/server_connection_failed_text"); } }
			public static string server_connection_failed_title { get { return Get("errors/server_connection_failed_title"); } }
			public static string server_disconnect_text { get { return Get("errors/server_disconnect_text"); } }
			public static string server_disconnect_title { get { return Get("errors/server_disconnect_title"); } }
			public static string server_offline_text { get { return Get("errors/server_offline_text"); } }
			public static string server_offline_title { get { return Get("errors/server_offline_title"); } }
			public static string unable_to_complete_quest_text { get { return Get("errors/unable_to_complete_quest_text"); } }
			public static string unable_to_complete_quest_title { get { return Get("errors/unable_to_complete_quest_title"); } }
			public static string unable_to_download_quest_text { get { return Get("errors/unable_to_download_quest_text"); } }
			public static string unable_to_download_quest_title { get { return Get("errors/unable_to_download_quest_title"); } }
			public static string unexpected_error_text { get { return Get("errors/unexpected_error_text"); } }
			public static string unexpected_error_title { get { return Get("errors/unexpected_error_title"); } }
			public static string unknown_error_text { get { return Get("errors/unknown_error_text"); } }
			public static string unknown_error_title { get { return Get("errors/unknown_error_title"); } }
		}

		/// <summary>
		/// Category facebook holds two terms with no _title or _text suffix.
		/// </summary>
		public static class facebook
		{
			public static string login_request_first_pvp { get { return Get("facebook/login_request_first_pvp"); } }
			public static string login_request_main_menu { get { return Get("facebook/login_request_main_menu"); } }
		}

		/// <summary>
		/// Category warnings: mostly _title and _text pairs as well, but four terms stand alone.
		/// </summary>
		public static class warnings
		{
			public static string cant_confirm_friendship_text { get { return Get("warnings/cant_confirm_friendship_text"); } }
			public static string cant_confirm_friendship_title { get { return Get("warnings/cant_confirm_friendship_title"); } }
			public static string cant_reject_friendship_text { get { return Get("warnings/cant_reject_friendship_text"); } }
			public static string cant_reject_friendship_title { get { return Get("warnings/cant_reject_friendship_title"); } }
			/// <summary>
			/// friend_request_failed_title has no matching _text term.
			/// </summary>
			public static string friend_request_failed_title { get { return Get("warnings/friend_request_failed_title"); } }
			public static string friendlist_is_full_text { get { return Get("warnings/friendlist_is_full_text"); } }
			public static string friendlist_is_full_title { get { return Get("warnings/friendlist_is_full_title"); } }
			public static string group_is_full_text { get { return Get("warnings/group_is_full_text"); } }
			public static string group_is_full_title { get { return Get("warnings/group_is_full_title"); } }
			public static string group_not_found_text { get { return Get("warnings/group_not_found_text"); } }
			public static string group_not_found_title { get { return Get("warnings/group_not_found_title"); } }
			public static string group_was_dismissed_text { get { return Get("warnings/group_was_dismissed_text"); } }
			public static string group_was_dismissed_title { get { return Get("warnings/group_was_dismissed_title"); } }
			public static string hero_is_taken_text { get { return Get("warnings/hero_is_taken_text"); } }
			public static string hero_is_taken_title { get { return Get("warnings/hero_is_taken_title"); } }
			/// <summary>
			/// hero_resourses_deficit_text has no matching _title term. Keys are copied letter for
			/// letter from the terms file, so their spelling cannot change without changing the
			/// term.
			/// </summary>
			public static string hero_resourses_deficit_text { get { return Get("warnings/hero_resourses_deficit_text"); } }
			public static string invitation_sent_text { get { return Get("warnings/invitation_sent_text"); } }
			public static string invitation_sent_title { get { return Get("warnings/invitation_sent_title"); } }
			/// <summary>
			/// not_enough_resourses_for_rune_title has no _text term, and
			/// rune_resourses_deficit_text below has no _title term.
			/// </summary>
			public static string not_enough_resourses_for_rune_title { get { return Get("warnings/not_enough_resourses_for_rune_title"); } }
			public static string player_in_list_text { get { return Get("warnings/player_in_list_text"); } }
			public static string player_in_list_title { get { return Get("warnings/player_in_list_title"); } }
			public static string player_is_not_in_list_text { get { return Get("warnings/player_is_not_in_list_text"); } }
			public static string player_is_not_in_list_title { get { return Get("warnings/player_is_not_in_list_title"); } }
			/// <summary>
			/// player_not_found_in_search and player_not_found are separate pairs. errors also has
			/// a player_not_found pair, and only the category prefix in the key keeps the two
			/// apart.
			/// </summary>
			public static string player_not_found_in_search_text { get { return Get("warnings/player_not_found_in_search_text"); } }
			public static string player_not_found_in_search_title { get { return Get("warnings/player_not_found_in_search_title"); } }
			public static string player_not_found_text { get { return Get("warnings/player_not_found_text"); } }
			public static string player_not_found_title { get { return Get("warnings/player_not_found_title"); } }
			public static string players_request_not_found_text { get { return Get("warnings/players_request_not_found_text"); } }
			public static string players_request_not_found_title { get { return Get("warnings/players_request_not_found_title"); } }
			public static string rune_resourses_deficit_text { get { return Get("warnings/rune_resourses_deficit_text"); } }
			/// <summary>
			/// Four runset_ pairs follow. Like every accessor, each reads its term afresh when
			/// called.
			/// </summary>
			public static string runset_invalid_length_text { get { return Get("warnings/runset_invalid_length_text"); } }
			public static string runset_invalid_length_title { get { return Get("warnings/runset_invalid_length_title"); } }
			public static string runset_invalid_symbols_text { get { return Get("warnings/runset_invalid_symbols_text"); } }
			public static string runset_invalid_symbols_title { get { return Get("warnings/runset_invalid_symbols_title"); } }
			public static string runset_name_failed_text { get { return Get("warnings/runset_name_failed_text"); } }
			public static string runset_name_failed_title { get { return Get("warnings/runset_name_failed_title"); } }
			public static string runset_save_failed_text { get { return Get("warnings/runset_save_failed_text"); } }
			public static string runset_save_failed_title { get { return Get("warnings/runset_save_failed_title"); } }
			public static string section_locked_text { get { return Get("warnings/section_locked_text"); } }
			public static string section_locked_title { get { return Get("warnings/section_locked_title"); } }
			public static string send_frendship_to_yourself_text { get { return Get("warnings/send_frendship_to_yourself_text"); } }
			public static string send_frendship_to_yourself_title { get { return Get("warnings/send_frendship_to_yourself_title"); } }
			public static string you_were_dismissed_text { get { return Get("warnings/you_were_dismissed_text"); } }
			/// <summary>
			/// A new warning term belongs in this class with a key beginning "warnings/"; with any
			/// other prefix it is looked up under another category.
			/// </summary>
			public static string you_were_dismissed_title { get { return Get("warnings/you_were_dismissed_title"); } }
		}
	}
}
