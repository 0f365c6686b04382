/*
 * Runs an inventory-management plugin for the Decal game host. On character login it loads
 * per-account settings and builds helper components: global inventory, mana stone user, object
 * printer, death item predictor, weapon and armor tinkerers, and paper doll. Once login finishes
 * it syncs the character's carried items into the global inventory. World, network and chat events
 * are then forwarded to those components, and their results are drawn into the view's list
 * controls. Three flags gate the sync and most handlers: startupComplete, loginComplete and
 * inventoryLoaded. The logged-in character's stats are stored in a per-server SQLite file, and the
 * character dropdown is filled from that table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using ControlEventArgs = Decal.Adapter.ControlEventArgs;

using Microsoft.Win32;

using System.Data.SQLite;

namespace EvviBex {
	/// <summary>
	/// This is the main plugin class. When the plugin is loaded, Startup is called, and when the plugin is unloaded, Shutdown is called.
	/// 
	/// This plugin acts as an inventory manager. 
	/// 
	/// The global inv lets you track items on a global scale (e.g. items on characters)
	///		
	/// The isolated inv lets you track items on a character-by-character scale (e.g. inventory items)
	///		Automatically put things in inventory into the list
	/// </summary>
	[WireUpControlEvents]
	[View("EvviBex.ViewXML.mainView.xml")]
	public class PluginCore : PluginBase {

		//------------------------------------------------------------------------------------------
		// INNER-CLASSES
		//------------------------------------------------------------------------------------------
		private class WeaponTinkData {
			/// <summary>
			/// wod is the item the result belongs to. weapon carries the tink counts and the damage
			/// ranges before and after tinking, which addWeaponTink and printWeaponTink read.
			/// </summary>
			public WorldObjectData wod;
			public WeaponTinkerer.WeaponData weapon;
			/// <summary>
			/// May be null; printWeaponTink appends the "[max: …]" range only when it is set.
			/// </summary>
			public WeaponTinkerer.WeaponData compareValue;

			public WeaponTinkData(WorldObjectData wod, WeaponTinkerer.WeaponData weapon, WeaponTinkerer.WeaponData compareValue) {
				this.wod = wod;
				this.weapon = weapon;
				this.compareValue = compareValue;
			}
		}

		/// <summary>
		/// Pairs an item with its armor tinking result for the armor tink list, so a row click can
		/// print the result and select the item again.
		/// </summary>
		private class CovenantTinkData {
			public WorldObjectData wod;
			public CovenantTinkerer.CovenantData armor;

			public CovenantTinkData(WorldObjectData wod, CovenantTinkerer.CovenantData armor) {
				this.wod = wod;
				this.armor = armor;
			}

			/// <summary>
			/// Builds "countxname" pairs joined by single spaces, in the dictionary's enumeration
			/// order. For example, ArmorTinks {X: 3, Y: 1} gives "3xX 1xY", and an empty dictionary
			/// gives an empty string.
			/// </summary>
			public string TinkString() {
				List<string> tinks = new List<string>();
				foreach (KeyValuePair<string, int> kvp in armor.ArmorTinks) {
					tinks.Add(string.Format("{0}x{1}", kvp.Value, kvp.Key));
				}
				return string.Join(" ", tinks.ToArray()).Trim();
			}
		}










		/// <summary>
		/// Item classes the plugin tracks. It is built once in loadGlobalInventory and checked by
		/// synchCharInventory, globalInv_requestAdd and WorldFilter_ReleaseObject. It stays null
		/// until the first login, so ReleaseObject depends on its inventory != null test running
		/// before Contains.
		/// </summary>
		private List<ObjectClass>						allowedObjectClasses;
		/// <summary>
		/// Created lazily around lstTCW by getWeaponTinkList. Keys are "id::time" strings, so the
		/// same weapon can hold several rows.
		/// </summary>
		private ListDataWrapper<string, WeaponTinkData>	weaponTinkList;
		/// <summary>
		/// Armor counterpart of weaponTinkList, wrapping lstTCA. It uses the same "id::time" key
		/// scheme.
		/// </summary>
		private ListDataWrapper<string, CovenantTinkData> covenantTinkList;
		/// <summary>
		/// Rebuilt from the current settings by initChatWatcher. Core_ChatBoxMessage does no
		/// matching at all while it is null.
		/// </summary>
		private List<ChatWatcher>						chatWatcher;
		
		/// <summary>
		/// Loaded per account in loadSettings. It is null before the first login, and both
		/// WriteToChat and saveSettings test for that.
		/// </summary>
		public PluginSettings pluginSettings = null;
		/// <summary>
		/// Turned on only after initSettings has pushed every saved value into the controls, and
		/// cleared by loadSettings and shutdownComponents. Every Change handler that saves checks
		/// it, so a Change fired during that push is not written back to disk.
		/// </summary>
		public bool settingsInitialized = false;

		//------------------------
		// Singleton data
		//------------------------
		public static PluginCore		Instance;
		
		//------------------------
		// Plugin state
		//------------------------
		public bool						startupComplete;
		/// <summary>
		/// Set by the LoginComplete event and cleared in Shutdown. It is one of the three flags
		/// synchCharInventory waits on.
		/// </summary>
		public bool						loginComplete;
		/// <summary>
		/// Set once by globalInv_onLoadComplete. Before that, world and network events reach the
		/// inventory only for items it already holds.
		/// </summary>
		public bool						inventoryLoaded;

		//------------------------
		// Constants
		//------------------------
		private static string	COMMAND_PREFIX						= "/lak ";
		/// <summary>
		/// Subcommands typed after COMMAND_PREFIX. The line is lowercased and trimmed before
		/// comparison, so "/LAK  PrintItem" also reaches COMMAND_PRINTITEM.
		/// </summary>
		private static string	COMMAND_PRINTITEM					= "printitem";
		private static string	COMMAND_PRINTOBJECTCLASS			= "objectclass";
		/// <summary>
		/// Joined by hand into every path property below.
		/// </summary>
		private static string	DIR_SEP								= "\\";
		private static string	FOLDERNAME_SOUNDS					= "sounds";
		private static string	FILEEXTENSION_DATABASE				= "sqlite";
		private static string	FILENAME_ERRORLOG					= "errorlog.txt";
		private static string	FILENAME_SETTINGS					= "settings.xml";
		private static string	FILENAME_LOWONMANA					= "lowonmana.wav";
		/// <summary>
		/// Evaluates to "_emptydb.sqlite". initPath copies this file from the plugin folder when
		/// the current server has no database file yet.
		/// </summary>
		private static string	FILENAME_DEFAULTDB					= "_emptydb." + FILEEXTENSION_DATABASE;
		private static string	FILENAME_WEAPONDATA					= "weapondata.xml";



		/// <summary>
		/// Attribute key that PluginCore_ServerDispatch compares against incoming attribute
		/// entries. The matching value is kept in numClutchOfMiser.
		/// </summary>
		private int				hexClutchOfMiser = 0x00E7;
		/// <summary>
		/// Chat color the low-mana watcher is registered on. Core_ChatBoxMessage also checks it to
		/// send a match to the mana stone user instead of squelching the line.
		/// </summary>
		private static int		COLOR_OUTOFMANA						= 7;



		/// <summary>
		/// Set by overridePath only when the registry names a folder that exists. While it is null,
		/// settingsFolder falls back to the Documents path.
		/// </summary>
		private string			settingsFolderReg = null;
		/// <summary>
		/// Starts at zero. It changes only when a server message carries hexClutchOfMiser, and
		/// ClutchOfMiserAugs exposes it.
		/// </summary>
		private int				numClutchOfMiser = 0;

		private CharacterStats			characterStats;
		private DeathItemPredictor		deathItemPredictor;
		/// <summary>
		/// Null before login, after a failed load and after shutdownComponents. Most handlers below
		/// test it before use.
		/// </summary>
		private GlobalInventory			inventory;
		private ManaStoneUser			manaStoneUser;
		private WorldObjectPrinter		worldObjectPrinter;
		private PaperDoll				paperDoll;
		private WeaponTinkerer			weaponTinkerer;
		private CovenantTinkerer		covenantTinkerer;


		//------------------------
		// Databases
		//------------------------
		private SQLiteConnection	dbCon;


		//------------------------
		// View controls
		//------------------------
		[ControlReference("btnCIAdd")]
		private PushButtonWrapper				btnCIAdd					= null;
		[ControlReference("btnDIPredict")]
		private PushButtonWrapper				btnDIPredict				= null;
		[ControlReference("btnGIAdd")]
		private PushButtonWrapper				btnGIAdd					= null;
		[ControlReference("btnPrintSelection")]
		private PushButtonWrapper				btnPrintSelection			= null;
		[ControlReference("btnTCARequest")]
		private PushButtonWrapper				btnTCARequest				= null;
		[ControlReference("btnTCWRequest")]
		private PushButtonWrapper				btnTCWRequest				= null;
		[ControlReference("btnUseManaStone")]
		private PushButtonWrapper				btnUseManaStone				= null;
		[ControlReference("chkCIFArmor")]
		private CheckBoxWrapper					chkCIFArmor					= null;
		[ControlReference("chkCIFClothing")]
		private CheckBoxWrapper					chkCIFClothing				= null;
		[ControlReference("chkCIFJewelry")]
		private CheckBoxWrapper					chkCIFJewelry				= null;
		[ControlReference("chkCIFMisc")]
		private CheckBoxWrapper					chkCIFMisc					= null;
		[ControlReference("chkCIFSalvage")]
		private CheckBoxWrapper					chkCIFSalvage				= null;
		[ControlReference("chkCIFScroll")]
		private CheckBoxWrapper					chkCIFScroll				= null;
		[ControlReference("chkCIFWand")]
		private CheckBoxWrapper					chkCIFWand					= null;
		[ControlReference("chkCIFWeapon")]
		private CheckBoxWrapper					chkCIFWeapon				= null;
		[ControlReference("chkDIOldMethod")]
		private CheckBoxWrapper					chkDIOldMethod				= null;
		[ControlReference("chkGIFArmor")]
		private CheckBoxWrapper					chkGIFArmor					= null;
		[ControlReference("chkGIFClothing")]
		private CheckBoxWrapper					chkGIFClothing				= null;
		[ControlReference("chkGIFJewelry")]
		private CheckBoxWrapper					chkGIFJewelry				= null;
		[ControlReference("chkGIFMisc")]
		private CheckBoxWrapper					chkGIFMisc					= null;
		[ControlReference("chkGIFSalvage")]
		private CheckBoxWrapper					chkGIFSalvage				= null;
		[ControlReference("chkGIFScroll")]
		private CheckBoxWrapper					chkGIFScroll				= null;
		[ControlReference("chkGIFWand")]
		private CheckBoxWrapper					chkGIFWand					= null;
		[ControlReference("chkGIFWeapon")]
		private CheckBoxWrapper					chkGIFWeapon				= null;
		[ControlReference("chkISAutoAddAll")]
		private CheckBoxWrapper					chkISAutoAddAll				= null;
		[ControlReference("chkISAutoAddWorn")]
		private CheckBoxWrapper					chkISAutoAddWorn			= null;
		[ControlReference("chkISCanBeInBoth")]
		private CheckBoxWrapper					chkISCanBeInBoth			= null;
		[ControlReference("chkISNeverDrawUnfiltered")]
		private CheckBoxWrapper					chkISNeverDrawUnfiltered	= null;
		[ControlReference("chkISRemoveFromBoth")]
		private CheckBoxWrapper					chkISRemoveFromBoth			= null;
		[ControlReference("chkLowManaAlert")]
		private CheckBoxWrapper					chkLowManaAlert				= null;
		[ControlReference("chkSquelchNpcPublic")]
		private CheckBoxWrapper					chkSquelchNpcPublic			= null;
		[ControlReference("chkSquelchNpcTell")]
		private CheckBoxWrapper					chkSquelchNpcTell			= null;
		[ControlReference("chkTCAssumeCS")]
		private CheckBoxWrapper					chkTCAssumeCS				= null;
		[ControlReference("chkTCAssumeLevel8")]
		private CheckBoxWrapper					chkTCAssumeLevel8			= null;
		[ControlReference("chkTCIgnoreCantrips")]
		private CheckBoxWrapper					chkTCIgnoreCantrips			= null;
		[ControlReference("chkTCIgnoreCantripsForCmp")]
		private CheckBoxWrapper					chkTCIgnoreCantripsForCmp	= null;
		[ControlReference("chkTCShowBaseProts")]
		private CheckBoxWrapper					chkTCShowBaseProts			= null;
		[ControlReference("chkUseManaStone")]
		private CheckBoxWrapper					chkUseManaStone				= null;
		[ControlReference("choChatColor")]
		private ChoiceWrapper					choChatColor				= null;
		[ControlReference("choChatTarget")]
		private ChoiceWrapper					choChatTarget				= null;
		[ControlReference("choCISelectChar")]
		private ChoiceWrapper					choCISelectChar				= null;
		[ControlReference("choOutputAs")]
		private ChoiceWrapper					choOutputAs					= null;
		[ControlReference("inpCIFSearch")]
		private TextBoxWrapper					inpCIFSearch				= null;
		[ControlReference("inpGIFSearch")]
		private TextBoxWrapper					inpGIFSearch				= null;
		[ControlReference("inpPDFSearch")]
		private TextBoxWrapper					inpPDFSearch				= null;
		[ControlReference("lstCI")]
		private ListWrapper						lstCI						= null;
		[ControlReference("lstCIF")]
		private ListWrapper						lstCIF						= null;
		[ControlReference("lstDI")]
		private ListWrapper						lstDI						= null;
		[ControlReference("lstGI")]
		private ListWrapper						lstGI						= null;
		[ControlReference("lstGIF")]
		private ListWrapper						lstGIF						= null;
		[ControlReference("lstPDE")]
		private ListWrapper						lstPDE						= null;
		[ControlReference("lstPDF")]
		private ListWrapper						lstPDF						= null;
		[ControlReference("lstPDS")]
		private ListWrapper						lstPDS						= null;
		[ControlReference("lstTCA")]
		private ListWrapper						lstTCA						= null;
		[ControlReference("lstTCP")]
		private ListWrapper						lstTCP						= null;
		[ControlReference("lstTCW")]
		private ListWrapper						lstTCW						= null;
		[ControlReference("nbkCI")]
		private NotebookWrapper					nbkCI						= null;
		[ControlReference("nbkEquipment")]
		private NotebookWrapper					nbkEquipment				= null;
		[ControlReference("nbkGI")]
		private NotebookWrapper					nbkGI						= null;
		[ControlReference("nbkMain")]
		private NotebookWrapper					nbkMain						= null;
		[ControlReference("nbkTinks")]
		private NotebookWrapper					nbkTinks					= null;
		[ControlReference("txtInfo")]
		private StaticWrapper					txtInfo						= null;
		[ControlReference("txtPlayersOnline")]
		private StaticWrapper					txtPlayersOnline			= null;
		/// <summary>
		/// Holds one WODListWrapper per list control, created on first use by getWODListWrapper.
		/// Each list therefore keeps the same wrapper, and its row-to-item mapping, across redraws.
		/// </summary>
		private Dictionary<ListWrapper, WODListWrapper> wodListWrappers;


		//------------------------------------------------------------------------------------------
		// charFilter COMPONENT
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Initializes this PluginCore handle character-related events.
		/// </summary>
		private void initCharStats() {
			// Login builds the components, LoginComplete triggers the sync, and Logoff saves and
			// tears down. The server dispatch handler is wired here as well, so destroyCharStats
			// removes all four hooks together.
			Core.CharacterFilter.Logoff += new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
			Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
			Core.CharacterFilter.Login += new EventHandler<LoginEventArgs>(CharacterFilter_Login);
			Core.EchoFilter.ServerDispatch += new EventHandler<NetworkMessageEventArgs>(PluginCore_ServerDispatch);
		}
		
		private void destroyCharStats() {
			// Removing with a freshly made delegate works because delegates for the same method on
			// the same instance compare equal.
			Core.CharacterFilter.Logoff -= new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
			Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
			Core.CharacterFilter.Login -= new EventHandler<LoginEventArgs>(CharacterFilter_Login);
			Core.EchoFilter.ServerDispatch -= new EventHandler<NetworkMessageEventArgs>(PluginCore_ServerDispatch);
		}

		private void CharacterFilter_ActionComplete(object sender, EventArgs e) {
            
        }
        
        private void CharacterFilter_SpellCast(object sender, SpellCastEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeFellowship(object sender, ChangeFellowshipEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangePlayer(object sender, ChangePlayerEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangePortalMode(object sender, ChangePortalModeEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeSettings(object sender, SettingsEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeShortcut(object sender, ChangeShortcutEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeSpellbar(object sender, ChangeSpellbarEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeVital(object sender, ChangeVitalEventArgs e) {
            
        }
        
        private void CharacterFilter_ChangeExperience(object sender, ChangeExperienceEventArgs e) {
            
        }

        private void CharacterFilter_Death(object sender, DeathEventArgs e) {
            
        }

		/// <summary>
		/// When you log in the first step is to load all the settings because things in the Startup()
		/// method won't be called until after you select the character.
		/// </summary>
		private void CharacterFilter_Login(object sender, LoginEventArgs e) {
			// Need to do this first
			try {
				// initPath runs first so the settings folder and this server's database file exist
				// before loadSettings reads the account file and later steps open the database. A
				// failure here is logged, and the component setup below still runs.
				initPath();
				loadSettings();
			} catch (Exception ee) {
				WriteError(ee);
			}
			
			// Second goal is to get all of our local classes setup
			try {
				// The components are created fresh at each login, because shutdownComponents nulls
				// them at logoff.
				paperDoll = new PaperDoll();
				// The low-mana sound is looked up in the plugin's own sounds folder. The auto
				// timer is started or stopped right away to match the loaded setting.
				manaStoneUser = new ManaStoneUser(soundsFolder + DIR_SEP + FILENAME_LOWONMANA);
				manaStoneUser.StartStopAutoTimer();
                worldObjectPrinter = new WorldObjectPrinter();
                deathItemPredictor = new DeathItemPredictor();
				deathItemPredictor.onPredictionReady += new DeathItemPredictor.onPredictionReadyHandler(deathItemPredictor_onPredictionReady);
				weaponTinkerer = new WeaponTinkerer();
				weaponTinkerer.onCalculationReady += new WeaponTinkerer.onCalculationReadyHandler(weaponTinkerer_onCalculationReady);
				covenantTinkerer = new CovenantTinkerer();
				covenantTinkerer.onCalculationReady += new CovenantTinkerer.onCalculationReadyHandler(covenantTinkerer_onCalculationReady);
				// Builds the allowed class list and starts the inventory load. Its completion
				// handler may run the first sync attempt.
				loadGlobalInventory();
				initChatWatcher();
                // saveCharStats runs before fillCharDropdown so the logged-in character's row
                // exists when the dropdown is filled and can be selected.
                saveCharStats();
                fillCharDropdown();
                // Needs pluginSettings, so it must come after loadSettings.
                fillProtectionList();
				// Set only after every component exists. Commands, mana stone requests and
				// synchCharInventory check this flag. If any step above throws, it stays false.
				startupComplete = true;
			} catch (Exception ee) {
				WriteError(ee);
			}
		}

		/// <summary>
		/// After LoginComplete is called the global state is rapidly transfering certain data over, such
		/// as world objects. We therefore don't sync our GI until after login is complete. Equipped items
		/// already come through and are handled, but unequipped items won't until they change state once
		/// you've equipped them. This way the GI doesn't have to change when the player changes their gear.
		/// </summary>
		private void CharacterFilter_LoginComplete(object sender, EventArgs e) {
			// Set before the sync attempt because synchCharInventory checks it.
			loginComplete = true;
			try {
				synchCharInventory();
			} catch (Exception ee) {
				WriteError(ee);
			}
		}

		private void CharacterFilter_Logoff(object sender, LogoffEventArgs e) {
			saveSettings();
			shutdownComponents();
			startupComplete = false; // Must set last! (Needed by some shutdown code)
		}

		private void CharacterFilter_SpellbookChange(object sender, SpellbookEventArgs e) {
            
        }
        
        private void CharacterFilter_StatusMessage(object sender, StatusMessageEventArgs e) {
            
        }

		//------------------------------------------------------------------------------------------
		// GLOBAL INVENTORY
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Loads the global inventory by instantiting the object and desrializing the file.
		/// </summary>
		private void loadGlobalInventory() {
			// Built once per plugin instance; later logins reuse the same list.
			if (allowedObjectClasses == null) {
				allowedObjectClasses = new List<ObjectClass>();
				allowedObjectClasses.Add(ObjectClass.Armor);
				allowedObjectClasses.Add(ObjectClass.Clothing);
				allowedObjectClasses.Add(ObjectClass.Jewelry);
				allowedObjectClasses.Add(ObjectClass.MeleeWeapon);
				allowedObjectClasses.Add(ObjectClass.MissileWeapon);
				allowedObjectClasses.Add(ObjectClass.WandStaffOrb);
				allowedObjectClasses.Add(ObjectClass.Salvage);
				allowedObjectClasses.Add(ObjectClass.Scroll);
				allowedObjectClasses.Add(ObjectClass.TradeNote);
				allowedObjectClasses.Add(ObjectClass.SpellComponent);
				allowedObjectClasses.Add(ObjectClass.Plant);
                allowedObjectClasses.Add(ObjectClass.Misc);
			}
			
			try {
				// Only creates the inventory when none exists. After shutdownComponents nulls it
				// at logoff, the next Login builds a new one and loads it again.
				if (inventory == null) {
					inventory = new GlobalInventory();
					inventory.onChange += new GlobalInventory.onChangeHandler(globalInv_onChange);
					inventory.onLoadComplete += new GlobalInventory.onLoadCompleteHandler(globalInv_onLoadComplete);
					// reload is called after both handlers are attached, so a load that finishes
					// inside the call still reaches globalInv_onLoadComplete.
					inventory.reload();
				}
			} catch (Exception e) {
				// The failure is wrapped with a user-facing message. inventory is reset to null,
				// so every later null check treats the global inventory as absent.
				Exception ee = new Exception("Error while loading the global inventory. The global inventory will not be useable until you relog.", e);
				WriteError(ee);
				inventory = null;
			}
		}
		
		/**
		 * Synchs the character's inventory. This is called when either 1) the oad completes, or 2) loginComplete has been called.
		 * This means that whenever either of the above happen we must attempt a synch. Synching is accomplished by obtaining our
		 * character's inventory and adding it to the list, removing old items that were equipped but no longer are, etc.
		 */
		private void synchCharInventory() {
			// All three conditions must hold: the inventory file is loaded, the components exist,
			// and the server has finished login. LoginComplete and onLoadComplete both call this,
			// so whichever of them happens last does the work.
			if (inventoryLoaded == true && startupComplete == true && loginComplete == true) {
				// Nothing is synced unless at least one auto-add option is on.
				if ((pluginSettings.chkISAutoAddWorn || pluginSettings.chkISAutoAddAll)) {
					// Despite its name, toRemove collects the ids currently carried by the
					// character. The second loop removes tracked items that are missing from it.
					List<int> toRemove = new List<int>();
					foreach (WorldObject wo in Core.WorldFilter.GetInventory()) {
						toRemove.Add(wo.Id);
						if (inventory.contains(wo.Id) == false && allowedObjectClasses.Contains(wo.ObjectClass)) {
							// An item counts as worn when its EquippedSlots value is above zero. A
							// worn item is owned by the character's name, while a carried but
							// unworn item gets an empty owner.
							bool equipped = wo.Values(LongValueKey.EquippedSlots, 0) > 0;
							string owner = equipped ? Core.CharacterFilter.Name : String.Empty;
							// With only the worn option on, unworn items are skipped. With the all
							// option on, both kinds are added.
							if (equipped || pluginSettings.chkISAutoAddAll) {
								inventory.requestAdd(wo.Id, owner);
							}
						}
					}
					
					// An item whose LastSeenOn is this character but which is no longer carried is
					// removed for this character. Items last seen on other characters are left
					// alone.
					foreach (WorldObjectData wod in inventory) {
						if (!toRemove.Contains(wod.Id) && wod.LastSeenOn.Equals(Core.CharacterFilter.Name)) {
							inventory.remove(wod.Id, Core.CharacterFilter.Name);
						}
					}
				}
			}
		}

		/**
		 * Obtains the name of the character holding the item (or empty string).
		 * When an item had once belonged to the character but has since been
		 * added to/on another character this will detect that so we can remove
		 * it from this character's inventory.
		 */
		public string getNameOfCharacterHolding(WorldObject wo, bool recurse) {
			// Walks at most two container levels: the direct container and, when recurse is true,
			// that container's container. For an item in a pack on a player, the pack is not a
			// Player, so the second call finds the player and returns its name. Items nested
			// deeper return empty.
			if (wo != null && wo.Container != 0) {
				WorldObject cont = Core.WorldFilter[wo.Container];
				if (cont != null) {
					if (cont.ObjectClass == ObjectClass.Player) {
						return cont.Name;
					} else if (recurse) {
						return getNameOfCharacterHolding(cont, false);
					}
				}
			}
			
			// Also returned when the item is null, has no container, or its container is not known
			// to the world filter.
			return String.Empty;
		}
		
		protected void globalInv_onChange(GlobalInventory inv) {
			// Any inventory change redraws only the visible tab and refreshes the pending-ID
			// count.
			redrawVisibleInventoryTab();
			refreshPendingIds();
		}
		
		protected void globalInv_onLoadComplete(GlobalInventory inv) {
			// The guard makes the announcement and sync happen once per login, even if
			// onLoadComplete fires again after later reloads.
			if (!inventoryLoaded) {
				WriteToChat(String.Format("Inventory loaded: {0} items.", inv.Count));
				inventoryLoaded = true;
				synchCharInventory();
			}
		}

		/// <summary>
		/// Datasource for each tab is different, so call the appopriate function.
		/// </summary>
		private void redrawVisibleInventoryTab() {
			// Only the visible tab is rebuilt. Hidden lists are rebuilt when their notebook's
			// Change event fires, since each of those handlers calls this method.
			if (nbkMain.ActiveTab == (int)eNbkMain.Main) {
				// The main tab shows only the server population.
				txtPlayersOnline.Text = String.Format("There are currently {0} players online.", Core.CharacterFilter.ServerPopulation);
			} else if (nbkMain.ActiveTab == (int)eNbkMain.Equipment) {
				if (nbkEquipment.ActiveTab == (int)eNbkEquipment.Global) {
					if (nbkGI.ActiveTab == (int)eNbkBelowEquipment.unfiltered) {
						redrawGIunfiltered();
					} else if (nbkGI.ActiveTab == (int)eNbkBelowEquipment.filtered) {
						redrawGIfiltered();
					}
				} else if (nbkEquipment.ActiveTab == (int)eNbkEquipment.Char) {
					if (nbkCI.ActiveTab == (int)eNbkBelowEquipment.unfiltered) {
						redrawCIunfiltered();
					} else if (nbkCI.ActiveTab == (int)eNbkBelowEquipment.filtered) {
						redrawCIfiltered();
					}
				} else if (nbkEquipment.ActiveTab == (int)eNbkEquipment.PaperDoll) {
					redrawPD();
				}
			}
			
			if (inventoryLoaded) {
				inventory.reload();
			}
		}

		/// <summary>
		/// automatic is false for button clicks. Only then is a "not loaded" message shown in chat
		/// when the add cannot proceed.
		/// </summary>
		private void globalInv_requestAdd(int guid, String owner, bool automatic) {
			WorldObject wo = Core.WorldFilter[guid];
			if (wo != null) {
				try {

					// If this object is a container, add its contents (but not the container itself)
					if (wo.ObjectClass == ObjectClass.Container || wo.Id == Core.CharacterFilter.Id) {
						foreach (WorldObject child in Core.WorldFilter.GetByContainer(wo.Id)) {
							if (child.ObjectClass != ObjectClass.Container)
								globalInv_requestAdd(child.Id, owner, automatic);
						}
					} else if (allowedObjectClasses.Contains(wo.ObjectClass)) {
						// Before the first load finishes, an add goes through only when startup is
						// complete and the item is already in the inventory. Otherwise a manual
						// request prints a retry message and an automatic one is dropped silently.
						if (inventoryLoaded || (startupComplete && inventory.get(guid) != null)) { // must be started for GI autoadd (happens at relog)
							inventory.requestAdd(guid, owner);
						} else if (!automatic) {
							WriteToChat("The global inventory is not loaded completly, please try again.");
						}
					}
				} catch (Exception e) {
					WriteError(e);
				}
			}
		}

		//------------------------------------------------------------------------------------------
		// WORLD FILTER
		//------------------------------------------------------------------------------------------

		private void initWorldFilter() {
			// Only these four world events are hooked, and destroyWorldFilter removes the same
			// four.
			Core.WorldFilter.ReleaseObject	+= new EventHandler<ReleaseObjectEventArgs>(WorldFilter_ReleaseObject);
			Core.WorldFilter.MoveObject		+= new EventHandler<MoveObjectEventArgs>(WorldFilter_MoveObject);
			Core.WorldFilter.CreateObject	+= new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
			Core.WorldFilter.ChangeObject	+= new EventHandler<ChangeObjectEventArgs>(WorldFilter_ChangeObject);
		}

        private void WorldFilter_AcceptTrade(object sender, AcceptTradeEventArgs e) {
            
        }
        
        private void WorldFilter_AddTradeItem(object sender, AddTradeItemEventArgs e) {
            
        }
        
        private void WorldFilter_ApproachVendor(object sender, ApproachVendorEventArgs e) {
            
        }

		private void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e) {
			// Every branch below needs the inventory, so nothing is done before it exists.
			if (inventory == null)
				return;
			
			if (e.Changed != null) {
				// A storage change is forwarded to the inventory. Before the first load, it is
				// forwarded only for items the inventory already holds, which keeps the flood of
				// events after login cheap.
				if (e.Change == WorldChangeType.StorageChange) {
					if (inventory != null && (inventoryLoaded || inventory.contains(e.Changed.Id))) {
						inventory.notifyChange(e.Changed.Id);
					}
				} else if (e.Change == WorldChangeType.IdentReceived) {
					if (inventory != null) 							inventory.notifyID(e.Changed.Id);
					if (deathItemPredictor != null)					deathItemPredictor.notifyID(e.Changed.Id);
					if (manaStoneUser != null)						manaStoneUser.notifyID(e.Changed.Id);
					if (worldObjectPrinter != null)					worldObjectPrinter.notifyID(e.Changed.Id);
					if (weaponTinkerer != null)						weaponTinkerer.notifyID(e.Changed.Id);
					if (covenantTinkerer != null)					covenantTinkerer.notifyID(e.Changed.Id);
					refreshPendingIds();
				}
			}
		}

		private void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e) {
			if (e.New != null && inventory != null && (inventoryLoaded || inventory.contains(e.New.Id))) { // So createobject builds are cheap
				inventory.notifyChange(e.New.Id);
			}
		}

        private void WorldFilter_DeclineTrade(object sender, DeclineTradeEventArgs e) {
            
        }
        
        private void WorldFilter_EndTrade(object sender, EndTradeEventArgs e) {
            
        }
        
        private void WorldFilter_EnterTrade(object sender, EnterTradeEventArgs e) {
            
        }
        
        private void WorldFilter_FailToAddTradeItem(object sender, FailToAddTradeItemEventArgs e) {
            
        }
        
        private void WorldFilter_FailToCompleteTrade(object sender, EventArgs e) {
            
        }

		private void WorldFilter_MoveObject(object sender, MoveObjectEventArgs e) {
			// Uses the same gate as the other world handlers: forward once loaded, or earlier only
			// for items already tracked.
			if (e.Moved != null && inventory != null && (inventoryLoaded || inventory.contains(e.Moved.Id))) {
				inventory.notifyChange(e.Moved.Id);
			}
		}

        private void WorldFilter_ReleaseDone(object sender, EventArgs e) {
            
        }
        
		private void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e) {
			// Only allowed item classes are considered. The item is removed only when its holder,
			// found up to two container levels up, is the logged-in character.
			if (e.Released != null && inventory != null && allowedObjectClasses.Contains(e.Released.ObjectClass)) {
				String released = String.Empty;
				try {
					released = getNameOfCharacterHolding(e.Released, true);
					if (Core.CharacterFilter.Name.Equals(released)) {
						inventory.remove(e.Released.Id, null);
					}
				} catch (Exception ex) {
					WriteError(ex);
				}
			}
		}

        private void WorldFilter_ResetTrade(object sender, ResetTradeEventArgs e) {
            
        }
        
		private void destroyWorldFilter() {
			Core.WorldFilter.ReleaseObject	-= new EventHandler<ReleaseObjectEventArgs>(WorldFilter_ReleaseObject);
			Core.WorldFilter.MoveObject		-= new EventHandler<MoveObjectEventArgs>(WorldFilter_MoveObject);
			Core.WorldFilter.CreateObject	-= new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
			Core.WorldFilter.ChangeObject	-= new EventHandler<ChangeObjectEventArgs>(WorldFilter_ChangeObject);
		}

		//------------------------------------------------------------------------------------------
		// WEAPON TINKERER
		//------------------------------------------------------------------------------------------
		
		void weaponTinkerer_onCalculationReady(WorldObjectData wod, WeaponTinkerer.WeaponData weapon, WeaponTinkerer.WeaponData compareValue) {
			// The wrap and add are guarded so a bad result is logged instead of escaping the
			// tinkerer's event.
			try {
				WeaponTinkData wtd = new WeaponTinkData(wod, weapon, compareValue);
				addWeaponTink(wtd);
			} catch (Exception e) {
				WriteError(e);
			}
		}

		private ListDataWrapper<string, WeaponTinkData> getWeaponTinkList() {
			// Created on first use, so lstTCW must already be bound by the view when the first
			// result arrives.
			if (weaponTinkList == null) {
				weaponTinkList = new ListDataWrapper<string, WeaponTinkData>(lstTCW);
			}
			return weaponTinkList;
		}
		
		private void addWeaponTink(WeaponTinkData wtd) {
			// The key joins the item id with the current time, so repeated calculations for one
			// weapon get separate rows.
			addWeaponTink(String.Format("{0}::{1}", wtd.wod.Id, UnixTime.NOW), wtd);
		}
		
		private void addWeaponTink(string key, WeaponTinkData wtd) {
			ListDataWrapper<string, WeaponTinkData> weapList = getWeaponTinkList();
			
			int row;
			// AddRow stores the key and data and reports the new row index through row.
			weapList.AddRow(key, wtd, out row);
			
			// Column 0 holds the item icon, column 1 the label, and column 2 the remove icon.
			// lstTCW_Selected treats a click in column 2 as removal.
			weapList.listWrapper[row][0][1] = wtd.wod.Icon | 0x06000000;
			weapList.listWrapper[row][1][0] = String.Format("{0}: {1} Iron, {2} Granite", wtd.wod.Name, wtd.weapon.IronTinks, wtd.weapon.GraniteTinks);
			weapList.listWrapper[row][2][1] = (int)eIconIds.ApplyRedDenied | 0x06000000;
		}
		
		private void removeWeaponTink(int row) {
			try {
				ListDataWrapper<string, WeaponTinkData> weapList = getWeaponTinkList();
					
				// Removal rebuilds the whole list. It reads all row data, drops the clicked row's
				// key, clears the list and re-adds each remaining entry under its original key.
				// Row indices are renumbered, but keys stay stable.
				string key = weapList.getRowKey(row);
				Dictionary<string, WeaponTinkData> rows = weapList.getAllRowData();
				rows.Remove(key);
				
				weapList.Clear();
				foreach (KeyValuePair<string, WeaponTinkData> kvp in rows) {
					addWeaponTink(kvp.Key, kvp.Value);
				}
			} catch (Exception e) {
				WriteError(e);
			}
		}

		private void printWeaponTink(int row) {
			try {
				WeaponTinkData wtd = getWeaponTinkList().getRowData(row);
				// For example, a weapon at 10.00-20.00 needing 2 iron and 1 granite to reach
				// 12.50-22.00 prints "Name (damage 10.00-20.00): Add 2 iron and 1 granite for
				// damage 12.50-22.00".
				String msg = String.Format("{0} (damage {1:0.00}-{2:0.00}): Add {3} iron and {4} granite for damage {5:0.00}-{6:0.00}", wtd.wod.Name, wtd.weapon.MinDamage, wtd.weapon.MaxDamage, wtd.weapon.IronTinks, wtd.weapon.GraniteTinks, wtd.weapon.TinkedMinDamage, wtd.weapon.TinkedMaxDamage);
				if (wtd.compareValue != null) {
					msg += String.Format(" [max: {0:0.00}-{1:0.00}]", wtd.compareValue.TinkedMinDamage, wtd.compareValue.TinkedMaxDamage);
				}

				// Output goes through the printer when it exists, otherwise straight to chat.
				// Either way, the item is then selected in game.
				if (worldObjectPrinter != null) {
					worldObjectPrinter.print(msg);
				} else {
					WriteToChat(msg);
				}
				Host.Actions.SelectItem(wtd.wod.Id);
			} catch (Exception e) {
				WriteError(e);
			}
		}

		//------------------------------------------------------------------------------------------
		// DEATH ITEM PREDICTOR
		//------------------------------------------------------------------------------------------
		
		void deathItemPredictor_onPredictionReady(SortedDictionary<string, WorldObjectData> drops, int perDeath) {
			// drops arrive already sorted by key, and perDeath sets how many items each death
			// header covers.
			redrawDropsOnDeath(drops, perDeath);
			WriteToChat("DI Prediction complete");
		}
		
		
		//------------------------------------------------------------------------------------------
		// LIST CONTROL METHODS
		//------------------------------------------------------------------------------------------
		
		private void refreshPendingIds() {
			// Sums the outstanding ID requests of the inventory, predictor and both tinkerers,
			// skipping any not yet built. For example, 3 from the inventory and 1 from the weapon
			// tinkerer shows "4 IDs pending".
			int cnt = 0;
			if (inventory != null)											cnt += inventory.Pending;
			if (deathItemPredictor != null)									cnt += deathItemPredictor.Pending;
			if (weaponTinkerer != null)										cnt += weaponTinkerer.Pending;
			if (covenantTinkerer != null)									cnt += covenantTinkerer.Pending;
			txtInfo.Text = String.Format("{0} IDs pending", cnt);
		}
		
		private void onListClick(int guid) {
			// An id of 0 means the row has no item.
			if (guid == 0) {
				return;
			}
			// Items the inventory already holds are printed from their stored data. Other ids are
			// handed to the printer as a request and selected in game.
			if (inventory != null && inventory.contains(guid)) {
				onListClick(inventory.get(guid));
			} else {						
				if (worldObjectPrinter != null)								worldObjectPrinter.requestPrint(guid);
				Host.Actions.SelectItem(guid);
			}
		}

		private void onListClick(WorldObjectData wod) {
			// Header rows and empty cells can yield null row data, which is ignored here.
			if (wod == null) {
				return;
			}
			if (worldObjectPrinter != null)									worldObjectPrinter.print(wod);
			Host.Actions.SelectItem(wod.Id);
		}
		
		private string getSelectedChar() {
			try {
				// Any failure reading the dropdown, or an empty entry, falls back to the logged-in
				// character's name.
				string name = choCISelectChar.Text[choCISelectChar.Selected];
				if (name != null && !String.Empty.Equals(name)) {
					return name;
				}
			} catch (Exception) {}
			
			return Core.CharacterFilter.Name;
		}

        private void fillCharDropdown() {
            // Refills the dropdown from the stats table in name order. A row that fails to read is
            // logged and skipped while the rest still load. If no connection can be made, the
            // dropdown is left untouched.
            if (ensureDbCon()) {
                choCISelectChar.Clear();
                using (SQLiteCommand cmd = dbCon.CreateCommand()) {
                    cmd.CommandText = "SELECT name FROM stats ORDER BY name ASC";
                    try {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader()) {
                            while (rdr.Read()) {
                                try {
                                    string name = (string)rdr["name"];
                                    choCISelectChar.Add(name, null);
                                    if (Core.CharacterFilter.Name.Equals(name)) {
                                        // The entry just added sits at Count - 1, so this selects
                                        // the logged-in character's own name.
                                        choCISelectChar.Selected = choCISelectChar.Count - 1;
                                    }
                                } catch (Exception e) {
                                    WriteError(e);
                                }
                            }
                        }
                    } catch (Exception e) {
                        WriteError(e);
                    }
                }
            }
        }

		private void redrawDropsOnDeath(SortedDictionary<string, WorldObjectData> drops, int perDeath) {
			// Drops are laid out in groups of perDeath items, each group preceded by a gold header
			// row. For example, perDeath 2 with 5 drops gives header 1, two items, header 2, two
			// items, header 3, one item. A perDeath of zero or less behaves like 1, because the
			// count check runs after the increment.
			WODListWrapper wodList = getWODListWrapper(lstDI);
			wodList.clear();
			int atRow = 0;
			int rowsThisDeath = 0;
			
			int deaths = 1;
			foreach (KeyValuePair<string, WorldObjectData> kvp in drops) {
				WorldObjectData wod = kvp.Value;
				
				if (rowsThisDeath == 0) {
					atRow = wodList.listWrapper.RowCount;
					wodList.listWrapper.Add();
					// Each header's icon id is offset by its death number, so each header gets a
					// different icon id.
					wodList.listWrapper[atRow][0][1] = 100690338 + deaths;
					wodList.listWrapper[atRow][1][0] = String.Format("On death {0} you will drop the following", deaths);
					wodList.listWrapper[atRow][1].Color = System.Drawing.Color.Gold;
					
				}
                // Item rows go through addRow so a click can find the item. Header rows are added
                // straight to listWrapper and bypass that mapping.
                atRow = wodList.addRow(wod);
				wodList.listWrapper[atRow][0][1] = 0x06000000 | wod.Icon;
				wodList.listWrapper[atRow][1][0] = String.Format("{0} ({1})",wod.Name, wod.ValueInOC);
				// Items for which isDeathItem returns true are drawn white, and the rest are drawn
				// red.
				wodList.listWrapper[atRow][1].Color = wod.isDeathItem() ? System.Drawing.Color.White : System.Drawing.Color.Red;
				rowsThisDeath++;
				if (rowsThisDeath >= perDeath) {
					deaths++;
					rowsThisDeath = 0;
				}
			}
		}

		private void fillProtectionList()
		{
			// Draws one row per ProtectionImportance entry in its current order. Columns are
			// damage icon, name, up arrow in column 2, a blank column 3 and a down arrow in column
			// 4, matching the columns lstTCP_Selected handles.
			lstTCP.Clear();
			string[] arr = pluginSettings.ProtectionImportance;
			for(int i = 0; i < arr.Length; i++)
			{
				int row = lstTCP.RowCount;
				lstTCP.Add();
				// The icon is chosen from the entry's first letter by getIconIdForDamageString.
				lstTCP[row][0][1] = getIconIdForDamageString(arr[i]) | 0x06000000;
				lstTCP[row][1][0] = arr[i];
				lstTCP[row][2][1] = (int)eIconIds.ArrowGreenUp | 0x06000000;
				lstTCP[row][3][0] = "";
				lstTCP[row][4][1] = (int)eIconIds.ArrowRedDown | 0x06000000;
			}
		}

		private void moveProtectionPrecedence(int row, bool up)
		{
			// Swaps the entry with its neighbour in the settings array in place. For example,
			// moving row 2 up in [A,B,C,D] gives [A,C,B,D]. Moving the top row up or the bottom
			// row down changes nothing and skips the redraw. The new order lives in pluginSettings
			// and reaches disk at the next saveSettings call, such as at logoff.
			if(settingsInitialized)
			{
				try
				{
					string[] arr = pluginSettings.ProtectionImportance;
					bool refreshList = false;
					if (up && row > 0)
					{
						string sTemp = arr[row];
						string sOther = arr[row-1];
						arr[row] = sOther;
						arr[row-1] = sTemp;
						refreshList = true;
					}
					else if(!up & row < arr.Length-1)
					{
						string sTemp = arr[row];
						string sOther = arr[row+1];
						arr[row] = sOther;
						arr[row+1] = sTemp;
						refreshList = true;
					}

					if(refreshList)
					{
						fillProtectionList();
					}
				}
				catch(Exception ex)
				{
					WriteError(ex);
				}
			}
		}

		
		//------------------------------------------------------------------------------------------
		// COVENANT TINKERER
		//------------------------------------------------------------------------------------------
		
		void covenantTinkerer_onCalculationReady(WorldObjectData wod, CovenantTinkerer.CovenantData armor) {
			// Guarded so a bad result is logged instead of escaping the tinkerer's event.
			try {
				CovenantTinkData ctd = new CovenantTinkData(wod, armor);
				addCovenantTink(ctd);
			} catch (Exception e) {
				WriteError(e);
			}
		}
		
		private ListDataWrapper<string, CovenantTinkData> getCovenantTinkList() {
			// Created on first use around lstTCA, so the view must already be bound.
			if (covenantTinkList == null) {
				covenantTinkList = new ListDataWrapper<string, CovenantTinkData>(lstTCA);
			}
			return covenantTinkList;
		}
		
		private void addCovenantTink(CovenantTinkData ctd) {
			// Uses the same "id::time" key scheme as the weapon list, so repeated results for one
			// item get separate rows.
			addCovenantTink(String.Format("{0}::{1}", ctd.wod.Id, UnixTime.NOW), ctd);
		}
		
		private void addCovenantTink(string key, CovenantTinkData ctd) {
			ListDataWrapper<string, CovenantTinkData> armList = getCovenantTinkList();
			
			int row;
			armList.AddRow(key, ctd, out row);
			
			armList.listWrapper[row][0][1] = ctd.wod.Icon | 0x06000000;
			// The label is the item name followed by TinkString, for example "Name: 3xX 1xY".
			armList.listWrapper[row][1][0] = String.Format("{0}: {1}", ctd.wod.Name, ctd.TinkString());
			armList.listWrapper[row][2][1] = (int)eIconIds.ApplyRedDenied | 0x06000000;
		}

		private void removeArmorTink(int row) {
			try {
				ListDataWrapper<string, CovenantTinkData> armList = getCovenantTinkList();
				
				// Uses the same rebuild-based removal as removeWeaponTink: drop the clicked key,
				// clear the list and re-add the rest under their original keys.
				string key = armList.getRowKey(row);
				Dictionary<string, CovenantTinkData> rows = armList.getAllRowData();
				rows.Remove(key);

				armList.Clear();
				foreach (KeyValuePair<string, CovenantTinkData> kvp in rows) {
					addCovenantTink(kvp.Key, kvp.Value);
				}
			} catch (Exception e) {
				WriteError(e);
			}
		}
		
		private void printArmorTink(int row) {
			try {
				CovenantTinkData ctd = getCovenantTinkList().getRowData(row);
				// Arguments 2 to 8 are the seven protections by the letters s, p, b, f, c, a and
				// l, the same letters getIconIdForDamageString maps to damage icons. The second
				// argument to getTinkedProt is the inverse of chkTCShowBaseProts, and argument 9
				// prints "base" or "buffed" to match.
				String msg = String.Format("{0}: tink {1} for {9} [{2:0.0}/{3:0.0}/{4:0.0}/{5:0.0}/{6:0.0}/{7:0.0}/{8:0.0}]",
										   ctd.wod.Name,
										   ctd.TinkString(),
										   ctd.armor.getTinkedProt('s', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('p', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('b', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('f', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('c', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('a', !pluginSettings.chkTCShowBaseProts),
										   ctd.armor.getTinkedProt('l', !pluginSettings.chkTCShowBaseProts),
										   pluginSettings.chkTCShowBaseProts ? "base" : "buffed");
				
				if (worldObjectPrinter != null) {
					worldObjectPrinter.print(msg);
				} else {
					WriteToChat(msg);
				}
				Host.Actions.SelectItem(ctd.wod.Id);
			} catch (Exception e) {
				WriteError(e);
			}
		}

		/// <summary>
		/// Only the lowercased first character matters, so "Slash" and "s" give the same icon.
		/// Unknown letters give 0, and an empty string throws when its first character is read.
		/// </summary>
		private int getIconIdForDamageString(string d)
		{
			char c = d.ToLower()[0];
			switch(c)
			{
				case 's':
					return (int)eIconIds.DamageSlash;
				case 'p':
					return (int)eIconIds.DamagePierc;
				case 'b':
					return (int)eIconIds.DamageBludg;
				case 'f':
					return (int)eIconIds.DamageFire;
				case 'c':
					return (int)eIconIds.DamageCold;
				case 'a':
					return (int)eIconIds.DamageAcid;
				case 'l':
					return (int)eIconIds.DamageLight;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Returns false before startup completes. Otherwise it returns whatever the mana stone
		/// user reports.
		/// </summary>
		public bool requestManaStoneUse(bool autoRetry) {
			if (startupComplete) {
				return manaStoneUser.requestUse(autoRetry);
			}
			return false;
		}

        private void saveCharStats() {
            // Replaces this character's stats row by running a delete and an insert, which share
            // one @name parameter, in a single command. This keeps one row per name from this
            // path.
            if (ensureDbCon()) {
                // The stats are captured from the live character filter at the moment of the call
                // and stored as XML text.
                CharacterStats cs = new CharacterStats(charFilter);
                using (SQLiteCommand cmd = dbCon.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM stats WHERE name = @name; INSERT INTO stats (name, data) VALUES (@name, @data);";
                    cmd.Parameters.Add(new SQLiteParameter("@name", charFilter.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@data", cs.toXML()));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the first row for name and deserializes its XML. Returns null when there is no
        /// connection, no row, or when the query or deserialization fails; failures are logged.
        /// </summary>
        private CharacterStats loadCharStats(string name) {
            if (ensureDbCon()) {
                XmlSerializer ser = new XmlSerializer(typeof(CharacterStats));
                try {
                    using (SQLiteCommand cmd = dbCon.CreateCommand()) {
                        cmd.CommandText = "SELECT * FROM stats WHERE name = @name LIMIT 1";
                        cmd.Parameters.Add(new SQLiteParameter("@name", name));
                        using (SQLiteDataReader rdr = cmd.ExecuteReader()) {
                            if (rdr.Read()) {
                                try {
                                    return (CharacterStats)ser.Deserialize(new StringReader((string)rdr["data"]));
                                } catch (Exception e) {
                                    WriteError(e);
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    WriteError(e);
                }
            }
            return null;
        }

		/**
		 * Attempts to create the database connection. Returns true if it exists at the end,
		 * false if not.
		 */
		private bool ensureDbCon() {
			// The connection is opened lazily on first use against databaseFile, which is per
			// server. shutdownComponents closes it, and the next call reopens it.
			if (dbCon == null) {
				try {
					dbCon = new SQLiteConnection();
					dbCon.ConnectionString = "Data Source=" + databaseFile;
					dbCon.Open();
				} catch (Exception e) {
					WriteError(e);
				}
			}
			return dbCon != null;
		}
		
		//------------------------------------------------------------------------------------------
		// CHAT WATCHER
		//------------------------------------------------------------------------------------------
		public void initChatWatcher() {
			// The list is rebuilt from the settings as they are when this runs. The squelch
			// checkbox handlers only save settings, so the watchers change at the next call, which
			// Login makes.
			if (chatWatcher == null) {
				chatWatcher = new List<ChatWatcher>();
			} else {
				chatWatcher.Clear();
			}
			
			if (pluginSettings.chkSquelchNpcPublic) {
				addWatcherPublic(null);
			}
			
			if (pluginSettings.chkSquelchNpcTell) {
				addWatcherTell(null);
			}
			
			if (pluginSettings.chkLowManaAlert || pluginSettings.chkUseManaStone) {
				// Captures the item name in "who", for example "Your Ring is low on Mana." gives
				// who = "Ring". This watcher is registered on COLOR_OUTOFMANA.
				chatWatcher.Add(new ChatWatcher(new Regex(@"^Your (?<who>[a-zA-Z0-9 ]+) is low on Mana."), String.Empty, COLOR_OUTOFMANA, false));
			}
		}
		
		private void addWatcherPublic(string s) {
			// Matches lines such as "Guard says, …" with who = "Guard". Case is ignored, and a
			// speaker name containing a comma does not match.
			Regex r = new Regex(@"^(?<who>[^,]+) says, ", RegexOptions.IgnoreCase);
			// Public NPC speech is watched on the grey and white colors, using the same regex.
			chatWatcher.Add(new ChatWatcher(r, s, (int)eChatColors.Grey, true));
			chatWatcher.Add(new ChatWatcher(r, s, (int)eChatColors.White, true));
		}
		
		private void addWatcherTell(string s) {
			// Uses the same pattern shape for tells, registered on chat color 3 only.
			Regex r = new Regex(@"^(?<who>[^,]+) tells you, ", RegexOptions.IgnoreCase);
			chatWatcher.Add(new ChatWatcher(r, s, 3, true));
		}




		
		//##########################################################################################
		// SETTINGS
		//##########################################################################################

		
		private void loadSettings() {
			// Cleared first so any control Change event during initSettings is ignored rather than
			// saved.
			settingsInitialized = false;
			// The settings file is named after the account, so every character on an account
			// shares it.
			pluginSettings = PluginSettings.load(settingsFile);
			initSettings();
		}
		
		private void saveSettings() {
			if(pluginSettings != null)
				pluginSettings.save(settingsFile);
		}
		
		private void initSettings() {
			// Pushes every saved value into its control, so the view shows the stored state after
			// login.
			chkISAutoAddAll.Checked						= pluginSettings.chkISAutoAddAll;
			chkISAutoAddWorn.Checked					= pluginSettings.chkISAutoAddWorn;
			chkISCanBeInBoth.Checked					= pluginSettings.chkISCanBeInBoth;
			chkISNeverDrawUnfiltered.Checked			= pluginSettings.chkISNeverDrawUnfiltered;
                chkISRemoveFromBoth.Checked = pluginSettings.chkISRemoveFromBoth;
			chkLowManaAlert.Checked						= pluginSettings.chkLowManaAlert;
			chkUseManaStone.Checked						= pluginSettings.chkUseManaStone;
			
			chkSquelchNpcPublic.Checked					= pluginSettings.chkSquelchNpcPublic;
			chkSquelchNpcTell.Checked					= pluginSettings.chkSquelchNpcTell;
			
			chkTCAssumeCS.Checked						= pluginSettings.chkTCAssumeCS;
			chkTCAssumeLevel8.Checked					= pluginSettings.chkTCAssumeLevel8;
			chkTCIgnoreCantrips.Checked					= pluginSettings.chkTCIgnoreCantrips;
			chkTCIgnoreCantripsForCmp.Checked			= pluginSettings.chkTCIgnoreCantripsForCmp;
			chkTCShowBaseProts.Checked					= pluginSettings.chkTCShowBaseProts;

			chkDIOldMethod.Checked						= pluginSettings.chkDIOldMethod;
			
			choChatColor.Selected						= pluginSettings.choChatColor;
			choChatTarget.Selected						= pluginSettings.choChatTarget;
			choOutputAs.Selected						= pluginSettings.choOutputAs;
			
			// Only now may Change handlers write settings and chat watching begin.
			settingsInitialized = true;
		}






		//##########################################################################################
		// LOCAL INITIALIZATION METHODS
		//##########################################################################################


		private void initChatEvents() {
			// Both hooks are removed together in destroyChatEvents.
			Core.ChatBoxMessage		+= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
			Core.CommandLineText	+= new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);
		}

		private static string RECALL_HOMETOWN = "/ah";
		private static string RECALL_HOMETOWN_EXPANDED = "@allegiance hometown";
		
		private static string RECALL_HOUSE = "/hr";
		private static string RECALL_HOUSE_EXPANDED = "@house recall";
		
		private static string RECALL_LIFESTONE = "/ls";
		private static string RECALL_LIFESTONE_EXPANDED = "@lifestone";
		
		private static string RECALL_MANSION = "/mr";
		private static string RECALL_MANSION_EXPANDED = "@house mansion_recall";
		
		private static string RECALL_MARKETPLACE = "/mp";
		private static string RECALL_MARKETPLACE_EXPANDED = "@marketplace";
		
		private void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e) {
			// Does nothing before startup or when another handler has already eaten the line.
			if (startupComplete && !e.Eat) {
				// Do this first to be responsive
				if (e.Text.ToLower().StartsWith(COMMAND_PREFIX)) {
					// Strips the prefix and surrounding spaces, so "/lak printitem " gives
					// "printitem".
					String txt = e.Text.ToLower().Remove(0, COMMAND_PREFIX.Length).Trim();
					if (txt.Equals(COMMAND_PRINTITEM)) {
						// Prints whatever is currently selected in game.
						worldObjectPrinter.requestPrint(Host.Actions.CurrentSelection);
					} else if (txt.Equals(COMMAND_PRINTOBJECTCLASS)) {
						WorldObject wo = Core.WorldFilter[Host.Actions.CurrentSelection];
						if (wo != null) {
							WriteToChat(String.Format("{0} has ObjectClass {1}", wo.Name, wo.ObjectClass));
						}
                    } else if (txt.Equals("pending")) {
                        // Moves the selection to the next item still waiting on the inventory.
                        inventory.selectNextPending();
                    }
					// Every /lak line is eaten, including unknown subcommands, so none of them
					// reach game chat.
					e.Eat = true;
				} else if (e.Text.Equals(RECALL_HOMETOWN)) {
					Host.Actions.InvokeChatParser(RECALL_HOMETOWN_EXPANDED);
					e.Eat = true;
				} else if (e.Text.Equals(RECALL_HOUSE)) {
					Host.Actions.InvokeChatParser(RECALL_HOUSE_EXPANDED);
					e.Eat = true;
				} else if (e.Text.Equals(RECALL_LIFESTONE)) {
					Host.Actions.InvokeChatParser(RECALL_LIFESTONE_EXPANDED);
					e.Eat = true;
				} else if (e.Text.Equals(RECALL_MANSION)) {
					Host.Actions.InvokeChatParser(RECALL_MANSION_EXPANDED);
					e.Eat = true;
				} else if (e.Text.Equals(RECALL_MARKETPLACE)) {
					Host.Actions.InvokeChatParser(RECALL_MARKETPLACE_EXPANDED);
					e.Eat = true;
				}
			}
		}
		
		private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e) {
			// Watchers are tried in list order, and the loop stops at the first one that eats the
			// line.
			if (settingsInitialized && chatWatcher != null && e.Color != 17 && !e.Eat) { // Squelch all inventory tell (text "You give...", with color 17)
				foreach (ChatWatcher cw in chatWatcher) {
					ChatWatcherResult result = cw.Match(e.Color, e.Text);
					// A low-mana match goes to the mana stone user. Using the stone wins over the
					// alert when both options are on, and the line itself is not eaten.
					if (e.Color == COLOR_OUTOFMANA && result.npc) {
						if (pluginSettings.chkUseManaStone) {
							manaStoneUser.requestUse(true);
						} else if (pluginSettings.chkLowManaAlert) {
							manaStoneUser.alert();
						}
					} else if (result.npc) {
						// Other NPC matches are eaten only when the watcher has no sound.
						// initChatWatcher creates the squelch watchers with a null argument.
						e.Eat = cw.sound == null;
					}
					
					if (e.Eat) {
						break;
					}
				}
			}
		}

		private void destroyChatEvents() {
			Core.ChatBoxMessage		-= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
			Core.CommandLineText	-= new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);
		}

		/// <summary>
		/// Errors go both to the log file under the settings folder and, as a one-line message, to
		/// chat.
		/// </summary>
		public void WriteError(Exception ex) {
			ErrorLogging.LogError(errorLogFile, ex);
			WriteToChat("Exception: " + ex.Message);
		}

		/// <summary>
		/// Writes a message to the chat window.
		/// </summary>
		public void WriteToChat(string message) {
			// Target 1 and dark blue are used until settings load.
			int chatTarget = 0x01;
			int chatColor = (int)eChatColors.DarkBlue;
			
			if(pluginSettings != null) {
				// choChatTarget is stored as a zero-based index, so index 0 becomes target 1.
				// Color index 0 and any value above 5 keep dark blue.
				chatTarget = pluginSettings.choChatTarget + 1;
				switch(pluginSettings.choChatColor) {
					case 0x01:		chatColor = (int)eChatColors.Green;		break;
					case 0x02:		chatColor = (int)eChatColors.White;		break;
					case 0x03:		chatColor = (int)eChatColors.Purple;	break;
					case 0x04:		chatColor = (int)eChatColors.Red;		break;
					case 0x05:		chatColor = (int)eChatColors.Grey;		break;
				}
			}
			
			try {
				// A failure is logged to the file directly rather than through WriteError, which
				// would call back into this method.
				Host.Actions.AddChatText("[EvviBex] " + message, chatColor, chatTarget);
			} catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}
		
		/// <summary>
		/// Read-only view of the count tracked from server messages.
		/// </summary>
		public int ClutchOfMiserAugs {
			get {
				return numClutchOfMiser;
			}
		}


		//------------------------
		// File path data
		//------------------------
		/// <summary>
		/// Where we read/write settings - should be forcibly stored somewhere not in
		/// Program Files.
		/// </summary>
		public String settingsFolder {
			// A folder set in the registry wins, and overridePath accepts it only if it exists.
			// Otherwise the path is Documents\Decal Plugins\EvviBex.
			get {
				if (settingsFolderReg != null) {
					return settingsFolderReg;
				} else {
					return Environment.GetFolderPath(Environment.SpecialFolder.Personal)
						+ DIR_SEP 
						+ "Decal Plugins"
						+ DIR_SEP
						+ PLUGIN;
				}
			}
		}
		
		/// <summary>
		/// One settings file per account. For example, account "acct" gives
		/// "&lt;settingsFolder&gt;\acct.xml".
		/// </summary>
		public String settingsFile {
			get {
				return settingsFolder
						+ DIR_SEP
						+ Core.CharacterFilter.AccountName
						+ ".xml";
			}
		}
		
		/// <summary>
		/// Resolved under the plugin's own Path, not the settings folder, so sounds ship with the
		/// plugin.
		/// </summary>
		public String soundsFolder {
			get {
				return Path
						+ DIR_SEP 
						+ FOLDERNAME_SOUNDS;
			}
		}
		
		/// <summary>
		/// Depends on settingsFolder, so errors logged before overridePath runs go under the
		/// default Documents folder.
		/// </summary>
		public String errorLogFile {
			get {
				return settingsFolder
						+ DIR_SEP
						+ FILENAME_ERRORLOG;
			}
		}
		
		/// <summary>
		/// One database per server. For example, a server named "S" gives
		/// "&lt;settingsFolder&gt;\S.sqlite".
		/// </summary>
		public String databaseFile {
			get {
				return settingsFolder
						+ DIR_SEP
						+ String.Format("{0}.{1}", Core.CharacterFilter.Server, FILEEXTENSION_DATABASE);
			}
		}
        
        /// <summary>
        /// Resolved under the plugin's own Path, like the sounds folder.
        /// </summary>
        public String weaponDataFile {
			get {
				return Path
						+ DIR_SEP
						+ FILENAME_WEAPONDATA;
			}
		}

		/// <summary>
		/// Used as the folder name under Documents\Decal Plugins.
		/// </summary>
		public static string PLUGIN = "EvviBex";

		//------------------------
		// Plugin overrides
		//------------------------
		public CharacterFilter charFilter = null;
		/// <summary>
		/// These are filled in Startup so other classes can reach the filters and host through
		/// Instance.
		/// </summary>
		public PluginHost pluginHost = null;
		public SpellTable spellTable = null;
		public WorldFilter worldFilter = null;
		
		/// <summary>
		/// This method is run when the plugin is loaded. Here is where you want to do your setup.
		/// </summary>
		protected override void Startup() {
			try {
				// Instance is set before the event hooks are attached. overridePath runs last, so
				// an exception earlier in Startup is logged under the default folder.
				charFilter		= Core.CharacterFilter;
				pluginHost		= Host;
				// The spell table is used by redrawPDS to look up the spells on paper doll items.
				spellTable		= Core.Filter<FileService>().SpellTable;
				worldFilter		= Core.WorldFilter;
				Instance		= this;
				initCharStats();
				initWorldFilter();
				initChatEvents();
				overridePath();
			} catch (Exception ex) {
				ErrorLogging.LogError(errorLogFile, ex);
			}
		}
		
		/// <summary>
		/// This method is run when the plugin is unloaded. (E.g. logoff.)
		/// </summary>
		protected override void Shutdown() {
			try {
				// Components are shut down before the event hooks are removed, and every step runs
				// inside one try block.
				loginComplete = false;
				shutdownComponents();
				destroyChatEvents();
				destroyCharStats();
				destroyWorldFilter();
			} catch (Exception ex) {
				ErrorLogging.LogError(errorLogFile, ex);
			}
		}

		protected void shutdownComponents() {
			// Logoff and Shutdown can both call this method. The flag is cleared first, so the
			// second call does nothing.
			if (startupComplete) {
				startupComplete			= false;
				// Stops the Change handlers from saving and stops chat watching until the next
				// login reloads settings.
				settingsInitialized		= false;
				
				if (inventory != null) {
					inventory.shutdown();
					inventory = null;
				}
				
				if (manaStoneUser != null) {
					manaStoneUser.shutdown();
					manaStoneUser = null;
				}
				
				if (characterStats != null) {
					characterStats = null;
				}
				
				if (deathItemPredictor != null) {
					deathItemPredictor.shutdown();
					deathItemPredictor = null;
				}
				
				if (worldObjectPrinter != null) {
					worldObjectPrinter.shutdown();
					worldObjectPrinter = null;
				}
				
				if (weaponTinkerer != null) {
					weaponTinkerer.shutdown();
					weaponTinkerer = null;
				}
				
				if (covenantTinkerer != null) {
					covenantTinkerer.shutdown();
					covenantTinkerer = null;
				}

                // The database is closed and disposed here, and ensureDbCon reopens it on the next
                // use.
                if (dbCon != null) {
                    dbCon.Close();
                    dbCon.Dispose();
                    dbCon = null;
                }
			}
		}

		/// <summary>
		/// Overrides the default config path in the registry.
		/// </summary>
		protected void overridePath() {
			try {
				// Reads a folder path from a value under the local machine registry. The value is
				// trimmed and used only when that directory exists.
				RegistryKey rkDecal = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Decal\plugins.example");
				if (rkDecal != null) {
					object value = rkDecal.GetValue("EvviBex-SettingsFolder");
					if (value != null) {
						string s = value.ToString().Trim();
						if (Directory.Exists(s)) {
							settingsFolderReg = s;
						}
					}
					rkDecal.Close();
				}
			} catch (Exception e) {
				WriteError(e);
			}
		}

		/// <summary>
		/// Creates the settings folder if it is missing. When this server has no database yet, it
		/// copies the empty template from the plugin folder.
		/// </summary>
		protected void initPath() {
			if (Directory.Exists(settingsFolder) == false) {
				try {
					Directory.CreateDirectory(settingsFolder);
				} catch (Exception e) {
					WriteError(e);
				}
			}
			
			if (File.Exists(databaseFile) == false) {
				File.Copy(Path + DIR_SEP + FILENAME_DEFAULTDB, databaseFile);
			}
		}
		
		protected void PluginCore_ServerDispatch(object sender, NetworkMessageEventArgs e) {
			try {
				if (e.Message.Type == 0xF7B0) { // Private Set Attributes
					// For sub-event 0x0013, the property block's dword table is scanned only when
					// bit 0 of its flags is set. The first entry whose key equals hexClutchOfMiser
					// sets the count directly.
					int event_ = e.Message.Value<int>("event");
					if (event_ == 0x0013) {
						if ((e.Message.Struct("properties").Value<int>("flags") & 0x01) > 0) {
							// The loop bound is read from dwordCount on each pass.
							for (int i = 0; i < e.Message.Struct("properties").Value<short>("dwordCount"); i++) {
								if (e.Message.Struct("properties").Struct("dwords").Struct(i).Value<int>("key") == hexClutchOfMiser) {
									numClutchOfMiser = e.Message.Struct("properties").Struct("dwords").Struct(i).Value<int>("value");
									break;
								}
							}
						}
					} else if (event_ == 0x0022 || event_ == 0x019a) {
						// Inventory
						int guid = 0;
						try {
							guid = e.Message.Value<int>("item");
							if (inventory != null && (inventoryLoaded || inventory.contains(guid))) {
								inventory.notifyChange(guid);
							}
						} catch (Exception ee) {
							if (startupComplete) {
								WriteError(ee);
							}
						}
					}
				} else if (e.Message.Type == 0x02cd) { // 717/0x2CD Game Event: Private Update Attribute
					// An update for the key raises the count to the new value when it is larger,
					// and otherwise adds one. For example, count 2 with value 3 gives 3, and count
					// 3 with value 3 gives 4.
					if (e.Message.Value<int>("key") == hexClutchOfMiser) {
						int v = e.Message.Value<int>("value");
						if (v > numClutchOfMiser) {
							numClutchOfMiser = v;
						} else {
							numClutchOfMiser++;
						}
					}
				}
			} catch (Exception ex) {
				// Parse failures go to the log file only, not to chat.
				ErrorLogging.LogError(errorLogFile, ex);
			}
		}



		
		//------------------------------------------------------------------------------------------
		// BUTTONS
		//------------------------------------------------------------------------------------------
		[ControlEvent("btnCIAdd", "Click")]
		private void btnCIAdd_Click(object sender, ControlEventArgs e) {
			// The character tab adds the selection under the logged-in name, while the global tab
			// uses an empty owner.
			globalInv_requestAdd(Host.Actions.CurrentSelection, Core.CharacterFilter.Name, false);
			refreshPendingIds();
		}
		
		[ControlEvent("btnDIPredict", "Click")]
		private void btnDIPredict_Click(object sender, ControlEventArgs e) {
			// Each action button does nothing before its component exists, then refreshes the
			// pending count because the request may wait on an ID.
			if (deathItemPredictor != null) {
				deathItemPredictor.requestPredict();
				refreshPendingIds();
			}
		}
		
		[ControlEvent("btnGIAdd", "Click")]
		private void btnGIAdd_Click(object sender, ControlEventArgs e) {
			globalInv_requestAdd(Host.Actions.CurrentSelection, String.Empty, false);
			refreshPendingIds();
		}
		
		[ControlEvent("btnPrintSelection", "Click")]
		private void btnPrintSelection_Click(object sender, ControlEventArgs e) {
			if (worldObjectPrinter != null) {
				worldObjectPrinter.requestPrint(Host.Actions.CurrentSelection);
				refreshPendingIds();
			}
		}
		
		[ControlEvent("btnTCARequest", "Click")]
		private void btnTCARequest_Click(object sender, ControlEventArgs e) {
			if (covenantTinkerer != null) {
				covenantTinkerer.requestOptimalTinks(Host.Actions.CurrentSelection);
				refreshPendingIds();
			}
		}
		
		[ControlEvent("btnTCWRequest", "Click")]
		private void btnTCWRequest_Click(object sender, ControlEventArgs e) {
			if (weaponTinkerer != null) {
				weaponTinkerer.requestOptimalTinks(Host.Actions.CurrentSelection);
				refreshPendingIds();
			}
		}
		
		[ControlEvent("btnUseManaStone", "Click")]
		private void btnUseManaStone_Click(object sender, ControlEventArgs e) {
			if (startupComplete) {
				// A button press uses the two-argument overload, unlike the automatic path, which
				// calls requestUse(true).
				manaStoneUser.requestUse(false, true);
				refreshPendingIds();
			}
		}
		
		//------------------------------------------------------------------------------------------
		// CHECKBOXES
		//------------------------------------------------------------------------------------------
		[ControlEvent("chkCIFArmor", "Change")]
		private void chkCIFArmor_Change(object sender, CheckBoxChangeEventArgs e) {
			// Filter checkboxes are not saved; they only redraw, and the filtered lists read their
			// Checked state directly.
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFClothing", "Change")]
		private void chkCIFClothing_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFJewelry", "Change")]
		private void chkCIFJewelry_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFMisc", "Change")]
		private void chkCIFMisc_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFSalvage", "Change")]
		private void chkCIFSalvage_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFScroll", "Change")]
		private void chkCIFScroll_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFWand", "Change")]
		private void chkCIFWand_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkCIFWeapon", "Change")]
		private void chkCIFWeapon_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkDIOldMethod", "Change")]
		private void chkDIOldMethod_Change(object sender, CheckBoxChangeEventArgs e) {
			// The same pattern applies to each option below: store and save only once settings are
			// initialized.
			if (settingsInitialized) {
				pluginSettings.chkDIOldMethod = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkGIFArmor", "Change")]
		private void chkGIFArmor_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFClothing", "Change")]
		private void chkGIFClothing_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFJewelry", "Change")]
		private void chkGIFJewelry_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFMisc", "Change")]
		private void chkGIFMisc_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFSalvage", "Change")]
		private void chkGIFSalvage_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFScroll", "Change")]
		private void chkGIFScroll_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFWand", "Change")]
		private void chkGIFWand_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkGIFWeapon", "Change")]
		private void chkGIFWeapon_Change(object sender, CheckBoxChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkISAutoAddAll", "Change")]
		private void chkISAutoAddAll_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkISAutoAddAll = e.Checked;
				saveSettings();
			}
			
			// Turning on an auto-add option also runs a sync right away, even while settings are
			// loading. synchCharInventory's own flags decide whether anything happens.
			if (e.Checked)
				synchCharInventory();
		}
		
		[ControlEvent("chkISAutoAddWorn", "Change")]
		private void chkISAutoAddWorn_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkISAutoAddWorn = e.Checked;
				saveSettings();
			}
			
			if (e.Checked)
				synchCharInventory();
		}
		
		[ControlEvent("chkISCanBeInBoth", "Change")]
		private void chkISCanBeInBoth_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkISCanBeInBoth = e.Checked;
				saveSettings();
			}
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkISNeverDrawUnfiltered", "Change")]
		private void chkISNeverDrawUnfiltered_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkISNeverDrawUnfiltered = e.Checked;
				saveSettings();
			}
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("chkISRemoveFromBoth", "Change")]
		private void chkISRemoveFromBoth_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkISRemoveFromBoth = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkLowManaAlert", "Change")]
		private void chkLowManaAlert_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkLowManaAlert = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkSquelchNpcPublic", "Change")]
		private void chkSquelchNpcPublic_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkSquelchNpcPublic = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkSquelchNpcTell", "Change")]
		private void chkSquelchNpcTell_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkSquelchNpcTell = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkTCAssumeCS", "Change")]
		private void chkTCAssumeCS_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkTCAssumeCS = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkTCAssumeLevel8", "Change")]
		private void chkTCAssumeLevel8_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkTCAssumeLevel8 = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkTCIgnoreCantrips", "Change")]
		private void chkTCIgnoreCantrips_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkTCIgnoreCantrips = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkTCIgnoreCantripsForCmp", "Change")]
		private void chkTCIgnoreCantripsForCmp_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkTCIgnoreCantripsForCmp = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkTCShowBaseProts", "Change")]
		private void chkTCShowBaseProts_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkTCShowBaseProts = e.Checked;
				saveSettings();
			}
		}
		
		[ControlEvent("chkUseManaStone", "Change")]
		private void chkUseManaStone_Change(object sender, CheckBoxChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.chkUseManaStone = e.Checked;
				saveSettings();
			}
			
			// The auto timer is toggled whenever the component exists, independent of
			// settingsInitialized.
			if (manaStoneUser != null) {
				manaStoneUser.StartStopAutoTimer();
			}
		}
		
		[ControlEvent("choChatColor", "Change")]
		private void choChatColor_Change(object sender, IndexChangeEventArgs e) {
			if (settingsInitialized) {
				// Stores the zero-based index that WriteToChat maps to a color.
				pluginSettings.choChatColor = e.Index;
				saveSettings();
			}
		}
		
		[ControlEvent("choChatTarget", "Change")]
		private void choChatTarget_Change(object sender, IndexChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.choChatTarget = e.Index;
				saveSettings();
			}
		}

        [ControlEvent("choCISelectChar", "Change")]
        private void choCISelectChar_Change(object sender, IndexChangeEventArgs e) {
            // Changing the character redraws the visible tab, so the character lists show the new
            // owner's items.
            redrawVisibleInventoryTab();
        }
        
		[ControlEvent("choOutputAs", "Change")]
		private void choOutputAs_Change(object sender, IndexChangeEventArgs e) {
			if (settingsInitialized) {
				pluginSettings.choOutputAs = e.Index;
				saveSettings();
			}
		}
		
		//------------------------------------------------------------------------------------------
		// INPUTS
		//------------------------------------------------------------------------------------------
		[ControlEvent("inpCIFSearch", "End")]
		private void inpCIFSearch_End(object sender, TextBoxEndEventArgs e) {
			// The search boxes redraw only when editing ends, not on each keystroke.
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("inpGIFSearch", "End")]
		private void inpGIFSearch_End(object sender, TextBoxEndEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("inpPDFSearch", "End")]
		private void inpPDFSearch_End(object sender, TextBoxEndEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		//------------------------------------------------------------------------------------------
		// LISTS
		//------------------------------------------------------------------------------------------
		[ControlEvent("lstCI", "Selected")]
		private void lstCI_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstCI);
			// A click in column 2, the remove icon, removes the item for the character chosen in
			// the dropdown. Any other column prints and selects the item.
			if (e.Column == 2 && inventory != null) {
				inventory.remove(wodList.getRowGuid(e.Row), getSelectedChar());
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstCIF", "Selected")]
		private void lstCIF_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstCIF);
			if (e.Column == 2 && inventory != null) {
				inventory.remove(wodList.getRowGuid(e.Row), getSelectedChar());
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstDI", "Selected")]
		private void lstDI_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstDI);
			onListClick(wodList.getRowData(e.Row));
		}
		
		[ControlEvent("lstGI", "Selected")]
		private void lstGI_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstGI);
			if (e.Column == 2 && inventory != null) {
				// The global lists remove with an empty owner instead of a character name.
				inventory.remove(wodList.getRowGuid(e.Row), String.Empty);
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstGIF", "Selected")]
		private void lstGIF_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstGIF);
			if (e.Column == 2 && inventory != null) {
				inventory.remove(wodList.getRowGuid(e.Row), String.Empty);
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstPDE", "Selected")]
		private void lstPDE_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstPDE);
			// Removes the item from the paper doll and redraws all three paper doll lists.
			if (e.Column == 2 && paperDoll != null) {
				paperDoll.remove(wodList.getRowGuid(e.Row));
				redrawPD();
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstPDF", "Selected")]
		private void lstPDF_Selected(object sender, ListSelectEventArgs e) {
			WODListWrapper wodList = getWODListWrapper(lstPDF);
			if (e.Column == 2 && paperDoll != null) {
				// On a successful add the search box is cleared, so the next redraw shows every
				// candidate.
				if (paperDoll.Add(wodList.getRowData(e.Row))) {
					inpPDFSearch.Text = String.Empty;
				}
				redrawPD();
			} else {
				onListClick(wodList.getRowData(e.Row));
			}
		}
		
		[ControlEvent("lstPDS", "Selected")]
		private void lstPDS_Selected(object sender, ListSelectEventArgs e) {
		}
		
		[ControlEvent("lstTCA", "Selected")]
		private void lstTCA_Selected(object sender, ListSelectEventArgs e) {
			// Column 2 removes the row; any other column prints it and selects the item.
			if (e.Column == 2) {
				removeArmorTink(e.Row);
			} else {
				printArmorTink(e.Row);
			}
		}
		
		[ControlEvent("lstTCP", "Selected")]
		private void lstTCP_Selected(object sender, ListSelectEventArgs e) {
			// Column 2 is the up arrow and column 4 the down arrow. Clicks in other columns are
			// ignored.
			if (e.Column == 2) {
				moveProtectionPrecedence(e.Row, true);
			} else if (e.Column == 4) {
				moveProtectionPrecedence(e.Row, false);
			}
		}
		
		
		[ControlEvent("lstTCW", "Selected")]
		private void lstTCW_Selected(object sender, ListSelectEventArgs e) {
			if (e.Column == 2) {
				removeWeaponTink(e.Row);
			} else {
				printWeaponTink(e.Row);
			}
		}
		
		//------------------------------------------------------------------------------------------
		// NOTEBOOKS
		//------------------------------------------------------------------------------------------
		[ControlEvent("nbkCI", "Change")]
		private void nbkCI_Change(object sender, IndexChangeEventArgs e) {
			// Each notebook change redraws what became visible.
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("nbkEquipment", "Change")]
		private void nbkEquipment_Change(object sender, IndexChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("nbkGI", "Change")]
		private void nbkGI_Change(object sender, IndexChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("nbkMain", "Change")]
		private void nbkMain_Change(object sender, IndexChangeEventArgs e) {
			redrawVisibleInventoryTab();
		}
		
		[ControlEvent("nbkTinks", "Change")]
		private void nbkTinks_Change(object sender, IndexChangeEventArgs e) {
		}
		











		/// <summary>
		/// Lists every item with an empty owner, or every item when CanBeInBoth is on. With
		/// NeverDrawUnfiltered on, the list is only cleared.
		/// </summary>
		private void redrawGIunfiltered() {
			if (inventory != null) {
				WODListWrapper wodList = getWODListWrapper(lstGI);
				wodList.clear();
				
				if (!pluginSettings.chkISNeverDrawUnfiltered) {
					foreach (WorldObjectData wod in inventory) {
						if (pluginSettings.chkISCanBeInBoth || String.Empty.Equals(wod.Owner)) {
							drawWorldObjectData(wod, wodList);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The Misc checkbox covers four classes and Weapon covers both melee and missile, so the
		/// filter lists match allowedObjectClasses except for Container.
		/// </summary>
		private void redrawGIfiltered() {
			if (inventory != null) {
				WODListWrapper wodList = getWODListWrapper(lstGIF);
				int startAt = wodList.clear();
				
				List<ObjectClass> sourceTypes = new List<ObjectClass>();
				if (chkGIFArmor.Checked)			sourceTypes.Add(ObjectClass.Armor);
				if (chkGIFClothing.Checked)			sourceTypes.Add(ObjectClass.Clothing);
				if (chkGIFJewelry.Checked)			sourceTypes.Add(ObjectClass.Jewelry);
				if (chkGIFMisc.Checked)				sourceTypes.Add(ObjectClass.Misc);
				if (chkGIFMisc.Checked)             sourceTypes.Add(ObjectClass.Plant);
				if (chkGIFMisc.Checked)             sourceTypes.Add(ObjectClass.SpellComponent);
				if (chkGIFMisc.Checked)             sourceTypes.Add(ObjectClass.TradeNote);
				if (chkGIFSalvage.Checked)			sourceTypes.Add(ObjectClass.Salvage);
				if (chkGIFScroll.Checked)			sourceTypes.Add(ObjectClass.Scroll);
				if (chkGIFWand.Checked)				sourceTypes.Add(ObjectClass.WandStaffOrb);
				if (chkGIFWeapon.Checked)			sourceTypes.Add(ObjectClass.MeleeWeapon);
				if (chkGIFWeapon.Checked)			sourceTypes.Add(ObjectClass.MissileWeapon);
				
				// Items come back as a sorted list keyed by string, and are drawn in that key
				// order.
				SortedList<string, WorldObjectData> sorted = inventory.byObjectClass(sourceTypes);
				if (sorted.Count > 0) {
					Regex r = null;
					try {
						// An invalid pattern is reported and the list is drawn unfiltered, because
						// r stays null.
						if (!String.Empty.Equals(inpGIFSearch.Text.Trim())) {
							r = new Regex(inpGIFSearch.Text, RegexOptions.IgnoreCase);
						}
					} catch (Exception e) { WriteError(e); }
					foreach (KeyValuePair<string, WorldObjectData> kvp in sorted) {
						if (pluginSettings.chkISCanBeInBoth || String.Empty.Equals(kvp.Value.Owner)) {
							// The search runs against getFullInfo rather than the short label, so
							// text not shown in the row can still match.
							if (r == null || r.IsMatch(kvp.Value.getFullInfo())) {
								drawWorldObjectData(kvp.Value, wodList);
							}
						}
					}
					
					// Passes back the value clear returned, so the list returns to where it was
					// before the redraw.
					wodList.jump(startAt);
				}
			}
		}
		
		/// <summary>
		/// Shows only items whose owner equals the chosen character exactly. With
		/// NeverDrawUnfiltered on, the list is only cleared.
		/// </summary>
		private void redrawCIunfiltered() {
			if (inventory != null) {
				WODListWrapper wodList = getWODListWrapper(lstCI);
				int startAt = wodList.clear();
				
				if (!pluginSettings.chkISNeverDrawUnfiltered) {
					string charName = getSelectedChar();
					
					foreach (WorldObjectData wod in inventory) {
						if (charName.Equals(wod.Owner)) {
							drawWorldObjectData(wod, wodList);
						}
					}

					wodList.jump(startAt);
				}
			}
		}
		
		/// <summary>
		/// Uses the same class filter as the global filtered list, but with an exact owner match on
		/// the chosen character instead of the CanBeInBoth rule.
		/// </summary>
		private void redrawCIfiltered() {
			if (inventory != null) {
				WODListWrapper wodList = getWODListWrapper(lstCIF);
				int startAt = wodList.clear();
				
				List<ObjectClass> sourceTypes = new List<ObjectClass>();
				if (chkCIFArmor.Checked)			sourceTypes.Add(ObjectClass.Armor);
				if (chkCIFClothing.Checked)			sourceTypes.Add(ObjectClass.Clothing);
				if (chkCIFJewelry.Checked)			sourceTypes.Add(ObjectClass.Jewelry);
				if (chkCIFMisc.Checked)				sourceTypes.Add(ObjectClass.Misc);
				if (chkCIFMisc.Checked)             sourceTypes.Add(ObjectClass.Plant);
				if (chkCIFMisc.Checked)             sourceTypes.Add(ObjectClass.SpellComponent);
				if (chkCIFMisc.Checked)             sourceTypes.Add(ObjectClass.TradeNote);
				if (chkCIFSalvage.Checked)			sourceTypes.Add(ObjectClass.Salvage);
				if (chkCIFScroll.Checked)			sourceTypes.Add(ObjectClass.Scroll);
				if (chkCIFWand.Checked)				sourceTypes.Add(ObjectClass.WandStaffOrb);
				if (chkCIFWeapon.Checked)			sourceTypes.Add(ObjectClass.MeleeWeapon);
				if (chkCIFWeapon.Checked)			sourceTypes.Add(ObjectClass.MissileWeapon);
				
				SortedList<string, WorldObjectData> sorted = inventory.byObjectClass(sourceTypes);
				if (sorted.Count > 0) {
					Regex r = null;
					try {
						if (!String.Empty.Equals(inpCIFSearch.Text.Trim())) {
							r = new Regex(inpCIFSearch.Text, RegexOptions.IgnoreCase);
						}
					} catch (Exception e) { WriteError(e); }

					string charName = getSelectedChar();
						
					foreach (KeyValuePair<string, WorldObjectData> kvp in sorted) {
						if (charName.Equals(kvp.Value.Owner)) {
							if (r == null || r.IsMatch(kvp.Value.getFullInfo())) {
								drawWorldObjectData(kvp.Value, wodList);
							}
						}
					}
					
					wodList.jump(startAt);
				}
			}
		}
		
		/// <summary>
		/// Rebuilds candidates, equipped items and spells together. One failure stops the remaining
		/// lists and is logged once.
		/// </summary>
		private void redrawPD() {
			try {
				redrawPDF();
				redrawPDE();
				redrawPDS();
			} catch (Exception e) {
				WriteError(e);
			}
		}
		
		/// <summary>
		/// Candidates are armor, clothing and jewelry that are unowned or owned by the chosen
		/// character, and that paperDoll.Accepts. They are drawn with the green icon that
		/// lstPDF_Selected treats as add.
		/// </summary>
		private void redrawPDF() {
			if (inventory != null && paperDoll != null) {
				WODListWrapper wodList = getWODListWrapper(lstPDF);
				int startAt = wodList.clear();
				
				List<ObjectClass> sourceTypes = new List<ObjectClass>();
				sourceTypes.Add(ObjectClass.Armor);
				sourceTypes.Add(ObjectClass.Clothing);
				sourceTypes.Add(ObjectClass.Jewelry);
				
				SortedList<string, WorldObjectData> sorted = inventory.byObjectClass(sourceTypes);
				if (sorted.Count > 0) {
					Regex r = null;
					try {
						if (!String.Empty.Equals(inpPDFSearch.Text.Trim())) {
							r = new Regex(inpPDFSearch.Text, RegexOptions.IgnoreCase);
						}
					} catch (Exception e) { WriteError(e); }

					string charName = getSelectedChar();
						
					foreach (KeyValuePair<string, WorldObjectData> kvp in sorted) {
						if (kvp.Value.Owner.Equals(String.Empty) || kvp.Value.Owner.Equals(charName)) {
							if (paperDoll.Accepts(kvp.Value)) {
								if (r == null || r.IsMatch(kvp.Value.getFullInfo())) {
									drawWorldObjectData(kvp.Value, wodList, (int)eIconIds.ApplyGreenOk);
								}
							}
						}
					}
					
					wodList.jump(startAt);
				}
			}
		}
		
		/// <summary>
		/// Sorting by "name::id" orders by name while keeping items with the same name distinct.
		/// </summary>
		private void redrawPDE() {
			if (inventory != null && paperDoll != null) {
				WODListWrapper wodList = getWODListWrapper(lstPDE);
				int startAt = wodList.clear();
				
				SortedList<string, WorldObjectData> sorted = new SortedList<string, WorldObjectData>();
				foreach (WorldObjectData wod in paperDoll.getItems()) {
					string key = String.Format("{0}::{1}", wod.Name, wod.Id);
					sorted.Add(key, wod);
				}
				
				foreach (KeyValuePair<string, WorldObjectData> kvp in sorted) {
					drawWorldObjectData(kvp.Value, wodList, (int)eIconIds.ApplyRedDenied);
				}
				
				wodList.jump(startAt);
			}
		}
		
		private void redrawPDS() {
			if (inventory != null && paperDoll != null) {
				WODListWrapper wodList = getWODListWrapper(lstPDS);
				int startAt = wodList.clear();
				
				SortedList<string, Spell> sorted = new SortedList<string, Spell>();
				// row is overwritten before each use in the drawing loop below.
				int row = 0;
				foreach (WorldObjectData wod in paperDoll.getItems()) { // Iterate items
					foreach (int spellId in wod.SpellIds) { // Iterate spells
						Spell s = spellTable.GetById(spellId);
						// War and Item spells are left out. The key is school, name and id, which
						// groups spells by school and removes duplicates across items.
						if (s != null && s.School.Id != (int)eSchoolId.Item && s.School.Id != (int)eSchoolId.War) {
							// School ids compare as text inside the key, so a school 10 sorts
							// before school 2.
							string key = String.Format("{0}::{1}::{2}", s.School.Id, s.Name, s.Id);
							if (!sorted.ContainsKey(key)) {
								sorted.Add(key, s);
							}
						}
					}
				}
				
				// Spell rows hold only an icon and a name, and are added straight to listWrapper
				// without item data.
				foreach (KeyValuePair<string, Spell> kvp in sorted) { // Draw spells
					row = wodList.listWrapper.RowCount;
					wodList.listWrapper.Add();
					wodList.listWrapper[row][0][1] = kvp.Value.IconId | 0x06000000;
					wodList.listWrapper[row][1][0] = kvp.Value.Name;
				}
				
				wodList.jump(startAt);
			}
		}
		
		/// <summary>
		/// The shorter overloads default to the red remove icon and the item's short info text.
		/// </summary>
		private void drawWorldObjectData(WorldObjectData wod, WODListWrapper lw) {
			drawWorldObjectData(wod, lw, (int)eIconIds.ApplyRedDenied, wod.getShortInfo());
		}
		
		private void drawWorldObjectData(WorldObjectData wod, WODListWrapper lw, int activityIcon) {
			drawWorldObjectData(wod, lw, activityIcon, wod.getShortInfo());
		}
		
		private void drawWorldObjectData(WorldObjectData wod, WODListWrapper lw, string label) {
			drawWorldObjectData(wod, lw, (int)eIconIds.ApplyRedDenied, label);
		}
		
		private void drawWorldObjectData(WorldObjectData wod, WODListWrapper lw, int activityIcon, string label) {
			try {
				int row = lw.addRow(wod);
				// A negative row from addRow means nothing is drawn.
				if (row >= 0) {
					lw.listWrapper[row][0][1] = 0x06000000 | wod.Icon;
					lw.listWrapper[row][1][0] = label;
					lw.listWrapper[row][2][1] = 0x06000000 | activityIcon;
				}
			} catch (Exception e) { WriteError(e); }
		}



		/// <summary>
		/// The map is created on first call, and each list control always gets back the same
		/// wrapper.
		/// </summary>
		private WODListWrapper getWODListWrapper(ListWrapper l) {
			if (wodListWrappers == null) {
				wodListWrappers = new Dictionary<ListWrapper, WODListWrapper>();
			}
			if (!wodListWrappers.ContainsKey(l)) {
				wodListWrappers.Add(l, new WODListWrapper(l));
			}
			return wodListWrappers[l];
		}
	}
}
