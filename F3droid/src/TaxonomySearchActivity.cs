/*
 * Lets the user choose a tree species for the current project, either from a dialog of recently
 * used species or by typing a search over the embedded taxonomy database. OnCreate sends the user
 * elsewhere when no project is open. Otherwise it shows the layout with the search field locked
 * and opens the recent-list dialog. If that dialog yields no species, the taxonomy is loaded if
 * needed and the field is unlocked. Each text change rebuilds searchResults and the list adapter,
 * and a tapped row is looked up in searchResults by position. Either path adds the species to the
 * recent list, saves settings, sets it on the project and starts ProjectActivity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Taxonomy;
using Mechanical.Core;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Taxonomy search")]
	public class TaxonomySearchActivity : ListActivity
	{
		/// <summary>
		/// Display text paired with its taxonomy node, in the same order as the list rows, so a row
		/// position indexes straight into this list.
		/// </summary>
		private readonly List<KeyValuePair<string, SlimTaxonomyNode>> searchResults = new List<KeyValuePair<string, SlimTaxonomyNode>>();
		private EditText taxonomySearchEditText;
		private TextView taxonomySearchResultsTextView;

		/// <summary>
		/// Fills the label texts from the current translator; OnResume calls it again so the labels
		/// follow a language change.
		/// </summary>
		private void LoadTranslations()
		{
			var translator = AppModel.GeneralSettings.Translator;

			FindViewById<TextView>(Resource.Id.taxonomySearchLabel).Text = translator.GetText("Taxonomy", "SearchLabel");
			// The result label shows the count of the listed results, 0 before any search.
			FindViewById<TextView>(Resource.Id.taxonomySearchResultLabel).Text = SafeString.Format(translator.CurrentLanguage, translator.GetText("Taxonomy", "SearchResultLabel"), this.searchResults.Count);
		}

		protected override void OnCreate(Bundle bundle)
		{
			ZennorioApp.InitializeActivity(this, AppStorage.LogFileSystem);

			try
			{
				base.OnCreate(bundle);

				// Without an open project or a project name there is nothing to assign a species
				// to, so another activity is started and no views are set up.
				if ((AppModel.CurrentProject == null) || (AppModel.ProjectName == null))
					AppModel.StartActivityForState();
				else
				{
					// Android requires window features to be requested before the content view is
					// set.
					base.RequestWindowFeature(WindowFeatures.NoTitle);
					SetContentView(Resource.Layout.taxonomySearchLayout);

					LoadTranslations();

					this.taxonomySearchResultsTextView = FindViewById<TextView>(Resource.Id.taxonomySearchResultLabel);
					this.taxonomySearchEditText = FindViewById<EditText>(Resource.Id.taxonomySearchText);
					Action<bool> setTextEditable = (editable) =>
					{
						this.taxonomySearchEditText.Enabled = editable;
						this.taxonomySearchEditText.InputType = editable ? (InputTypes.ClassText | InputTypes.TextVariationFilter | InputTypes.TextFlagNoSuggestions) : InputTypes.Null;
						this.taxonomySearchEditText.Focusable = editable;
						this.taxonomySearchEditText.FocusableInTouchMode = editable;
						this.taxonomySearchEditText.Clickable = editable;
					};
					// The field stays locked until the recent-list choice is settled and the
					// taxonomy is loaded, so no search can run against an unloaded database.
					setTextEditable(false);
					this.taxonomySearchEditText.Enabled = false;

					var recentList = AppModel.GeneralSettings.TaxonomyRecentList;
					Task<FlatTaxonomyNode> openRecentListTask;
					if (recentList.Count == 0)
						openRecentListTask = System.Threading.Tasks.Task.Run(() => { return (FlatTaxonomyNode)null; });
					else
					{
						var translator = AppModel.GeneralSettings.Translator;
						// Names longer than 64 characters are cut to 64 and "..." is added, so a
						// 70-character name shows as 67 characters.
						openRecentListTask = AndroidGUI.OpenItemsDialog(translator.GetText("Taxonomy", "RecentTreeSpeciesDialog_Title"), recentList.Select((n) => EmbeddedTaxonomy.GetDisplayName(n, translator.CurrentLanguage)).Select((str) => (str.Length <= 64) ? str : str.Substring(0, 64) + "...").ToArray(), null, translator.GetText("Common", "CancelButton")).ContinueWith((t) =>
								{
									// A cancelled dialog yields null, which the next continuation
									// treats the same as an empty recent list.
									if (t.Result.DialogResult)
										return recentList[t.Result.SelectedIndex];
									else
										return null;
								});
					}

					// View changes in this continuation go through RunOnUiThread, while
					// EmbeddedTaxonomy.Load runs in the continuation itself.
					openRecentListTask.ContinueWith((t) =>
						{
							try
							{
								if (t.Result.NotNullReference())
									this.RunOnUiThread(() =>
										{
											OnNodeSelected(t.Result); // set the project tree species
										});
								else
								{
									// Load embedded taxonomy default if not loaded already
									if (!EmbeddedTaxonomy.IsLoaded)
									{
										this.RunOnUiThread(() =>
											{
												// Because the field is disabled here, writing the
												// loading text and then clearing it does not start a
												// search.
												this.taxonomySearchEditText.Text = AppModel.GeneralSettings.Translator.GetText("Taxonomy", "LoadingLabel");
											});
										EmbeddedTaxonomy.Load();
										this.RunOnUiThread(() =>
											{
												this.taxonomySearchEditText.Text = string.Empty;
											});
									}

									this.RunOnUiThread(() =>
										{
											setTextEditable(true);
										});
								}
							}
							catch (Exception ex)
							{
								AppCore.HandleException(ex);
							}
						});

					// Initialize search edit text
					this.taxonomySearchEditText.TextChanged += (sender, e) =>
					{
						try
						{
							// Skips text changes made while the field is locked, such as the
							// loading message.
							if (this.taxonomySearchEditText.Enabled)
							{
								// Figure out what culture to use for the search
								var culture = AppModel.GeneralSettings.Translator.CurrentLanguage;
								// Takes the first database translation whose LCID matches the UI
								// language; if there is no match, only Latin names are searched.
								int cultureIndex = -1; // use the latin culture name if -1
								for (int i = 0; i < EmbeddedTaxonomy.Database.Translations.Count; ++i)
								{
									if (EmbeddedTaxonomy.Database.Translations[i].LCID == culture.LCID)
									{
										cultureIndex = i;
										break;
									}
								}

								// Clear search results
								this.searchResults.Clear();

								var searchText = this.taxonomySearchEditText.Text;
								// An empty query would match every node, so it leaves the results
								// empty instead.
								if (string.IsNullOrEmpty(searchText) == false) // if len = 0 indexof treats as match
								{
									// Search for nodes
									EmbeddedTaxonomy.Database.ForEachNode((node, depth) =>
										{
											// The local name is tried before the Latin name and
											// each match returns, so a node is listed at most
											// once. For example, an English "oak" search lists a
											// hit as "English Oak (Quercus robur)".
											if (cultureIndex != -1)
											{
												var localName = node.Translations[cultureIndex];
												// Nodes may lack a name in this language, so null
												// names are skipped and the search falls back to the
												// Latin name.
												if (localName.NotNullReference() && culture.CompareInfo.IndexOf(localName, searchText, CompareOptions.IgnoreCase) != -1)
												{
													this.searchResults.Add(new KeyValuePair<string, SlimTaxonomyNode>(localName + " (" + node.Latin + ")", node));
													return;
												}
											}

											var latinName = node.Latin;
											if (latinName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) != -1)
											{
												this.searchResults.Add(new KeyValuePair<string, SlimTaxonomyNode>(latinName, node));
												return;
											}
										});
								}

								var resultLabelText = AppModel.GeneralSettings.Translator.GetText("Taxonomy", "SearchResultLabel");
								this.taxonomySearchResultsTextView.Text = SafeString.Format(culture, resultLabelText, this.searchResults.Count);
								// The adapter is built from the keys in searchResults order, which
								// keeps row positions aligned with OnListItemClick.
								ListAdapter = new ArrayAdapter<string>(this, Resource.Layout.taxonomySearchItem, this.searchResults.Select((r) => r.Key).ToArray());
							}
						}
						catch (Exception ex)
						{
							AppCore.HandleException(ex);
						}
					};
				}
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		protected override void OnResume()
		{
			try
			{
				base.OnResume();

				Zennorio.Common.ZennorioApp.InitializeActivity(this, AppStorage.LogFileSystem);

				// There are no views to translate when OnCreate redirected instead.
				if (this.taxonomySearchEditText.NotNullReference())
					LoadTranslations();
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		protected override void OnPause()
		{
			try
			{
				base.OnPause();
				// Starts saving the project each time the activity leaves the foreground.
				AppModel.BeginSaveProject();
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		protected override void OnListItemClick(ListView l, View v, int position, long id)
		{
			try
			{
				var node = this.searchResults[position].Value;

				OnNodeSelected(node, EmbeddedTaxonomy.Database);
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		/// <summary>
		/// Used for search hits. Adding the node to the recent list with its database returns the
		/// flat node that is stored on the project.
		/// </summary>
		private void OnNodeSelected(SlimTaxonomyNode node, TaxonomyDatabase nodeDB)
		{
			if (node.NotNullReference() && nodeDB.NotNullReference())
			{
				var flatNode = AppModel.GeneralSettings.TaxonomyRecentList.Add(node, nodeDB);
				AppModel.SaveAppSettings();

				AppModel.CurrentProject.TreeSpeciesNode = flatNode;
				this.StartActivity(typeof(ProjectActivity));
			}
		}

		/// <summary>
		/// Used for a recent-list pick. Adding the node again moves it up the recent list and
		/// returns the standardized node that is stored.
		/// </summary>
		private void OnNodeSelected(FlatTaxonomyNode flatNode)
		{
			if (flatNode.NotNullReference())
			{
				// touch recent list and get standardized node with name
				flatNode = AppModel.GeneralSettings.TaxonomyRecentList.Add(flatNode);
				AppModel.SaveAppSettings();

				AppModel.CurrentProject.TreeSpeciesNode = flatNode;
				this.StartActivity(typeof(ProjectActivity));
			}
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			// Permission results are passed to both permission libraries before the base handler.
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}
	}
}
