/*
 * Builds and runs a single dungeon level scene. On Start it measures a world two viewport heights
 * tall and lays down a grid of floor and wall sprites, then spawns three waves of enemies, the
 * items, a boss (single player only) and the chosen hero. Update runs several independent timers:
 * the screen fade in and out, the camera scrolling up, the button press pulse that leads into a
 * fade-out and scene load, and the game over window's slide and fade. The state field gates play:
 * the first mouse release places the hero and switches to running, and OnLevelCompleted switches
 * to stopped and builds the results window. LateUpdate redraws the hero's level digits every
 * frame.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LevelManager : MonoBehaviour, Hero.HeroListener, GameManager.GameLevelListener {
	/// <summary>
	/// Depth values for each kind of sprite, ordered from HIDDEN (largest z) down to
	/// GAME_OVER_TEXTS (smallest), so every layer keeps a fixed z relative to the others.
	/// </summary>
	public const float Z_LAYER_HIDDEN = 0.0004f;
	public const float Z_LAYER_FLOOR = 0.0003f;
	public const float Z_LAYER_FLOOR2 = 0.0002f;
	public const float Z_LAYER_ITEMS = 0.0001f;
	public const float Z_LAYER_ENEMIES = 0.00005f;
	public const float Z_LAYER_HERO = 0f;
	public const float Z_LAYER_EFFECT = -0.0001f;
	public const float Z_LAYER_WALLS = -0.0002f;
	public const float Z_LAYER_GAME_OVER_WINDOW = -0.0003f;
	public const float Z_LAYER_GAME_OVER_TEXTS = -0.0004f;
	/// <summary>
	/// Step subtracted from a layer's z for each extra object in that layer, so enemies and items
	/// spawned in sequence never share a depth.
	/// </summary>
	public const float Z_LAYER_DELTA = 0.000001f;

	/// <summary>
	/// Play state: IDLE until the first mouse release places the hero, RUN afterwards, and STOP
	/// once OnLevelCompleted has run. Update only reads mouse input while IDLE, and
	/// OnLevelCompleted returns at once when STOP.
	/// </summary>
	private const int STATE_IDLE = 0;
	private const int STATE_RUN = 1;
	private const int STATE_STOP = 2;
	private int state = STATE_IDLE;

	/// <summary>
	/// Hero type ids. CreateHero and CreateEnemyHero switch on them to pick the prefab.
	/// </summary>
	public const int HERO_KNIGHT_MALE = 0;
	public const int HERO_KNIGHT_FEMALE = 1;
	public const int HERO_ELF_MALE = 2;
	public const int HERO_ELF_FEMALE = 3;
	public const int HERO_WIZARD_MALE = 4;
	public const int HERO_WIZARD_FEMALE = 5;
	public const int HERO_KNIGHT_BLACK = 0;
	/// <summary>
	/// Enemy type ids. They index ENEMY_LEVELS and ENEMY_EXPERIENCES and select the prefab in
	/// CreateEnemy.
	/// </summary>
	public const int ENEMY_TINY_ZOMBIE = 0;
	public const int ENEMY_GOBLIN = 1;
	public const int ENEMY_IMP = 2;
	public const int ENEMY_MUDDY = 3;
	public const int ENEMY_SWAMPY = 4;
	public const int ENEMY_SKELETON = 5;
	public const int ENEMY_ZOMBIE = 6;
	public const int ENEMY_ICE_ZOMBIE = 7;
	public const int ENEMY_MASKED_ORC = 8;
	public const int ENEMY_ORC_WARRIOR = 9;
	public const int ENEMY_ORC_SHAMAN = 10;
	public const int ENEMY_NECROMANCER = 11;
	public const int ENEMY_WOGOL = 12;
	public const int ENEMY_CHORT = 13;
	public const int ENEMY_BIG_ZOMBIE = 14;
	public const int ENEMY_OGRE = 15;
	public const int ENEMY_BIG_DEMON = 16;
	/// <summary>
	/// Item type ids, used in ITEM_TYPES and the prefab switch in CreateItems.
	/// </summary>
	public const int ITEM_KNIGHT_SWORD = 0;
	public const int ITEM_PARTY = 1;
	public const int ITEM_SCROLL = 2;
	public const int ITEM_SHIELD = 3;
	public const int ITEM_SPELLBOOK = 4;

	public GameObject Fade;
	public GameObject FloorTile, FloorTileMidHorizontal, FloorTileMidVertical, FloorTileSmall, FloorTileGrey;
	public GameObject WallSideLeftTop, WallSideLeftMid, WallSideLeftBottom, WallSideRightTop, WallSideRightMid, WallSideRightBottom, WallTopLeft, WallTopMid, WallTopRight, WallBottomLeft, WallBottomMid, WallBottomRight, WallBottomBannerBlue, WallBottomBannerGreen, WallBottomBannerRed, WallBottomBannerYellow;
	public GameObject DoorTopLeft, DoorTopMid, DoorTopRight, DoorOpenedTopLeft, DoorOpenedTopMid, DoorOpenedTopRight, DoorOpenedBottomLeft, DoorOpenedBottomMid, DoorOpenedBottomRight, DoorLeftTop, DoorLeftBottom, DoorRightTop, DoorRightBottom;
	public GameObject Carpet;
	public GameObject ChestEmpty, ChestFull, Skull, Torch;
	public GameObject ElfFemale, ElfMale, KnightBlack, KnightFemale, KnightMale, WizardFemale, WizardMale, ElfFemaleEvil, ElfMaleEvil, KnightFemaleEvil, KnightMaleEvil, WizardFemaleEvil, WizardMaleEvil;
	public GameObject BigDemon, BigZombie, Chort, Goblin, IceZombie, Imp, MaskedOrc, Muddy, Necromancer, Ogre, OrcShaman, OrcWarrior, Skeleton, Swampy, TinyZombie, Wogol, Zombie;
	public GameObject KnightSword, Gift, Scroll, Shield, Spellbook;
	public Text TextHeroLevel, TextHeroExp, TextPlayerName;
	public GameObject WindowLevel, WindowGameOver;
	public GameObject Text0, Text1, Text2, Text3, Text4, Text5, Text6, Text7, Text8, Text9, TextBest, TextDefeat, TextGamesPlayed, TextScore, TextVictory, TextWins;
	public GameObject ButtonBack, ButtonPlay;

	/// <summary>
	/// World-space corners of the playfield. Start fills them from the camera viewport.
	/// </summary>
	private Vector3 screenBottomLeft, screenTopRight;
	private float screenWidth, screenHeight;

	/// <summary>
	/// Fade-in runs the Fade image's alpha from FADE_IN_MAX down to zero at FADE_IN_SPEED per
	/// second; with 1 and 2 that takes half a second. Zero means no fade is running.
	/// </summary>
	private const float FADE_IN_MAX = 1f;
	private const float FADE_IN_SPEED = 2f;
	private float fadeInTimer = 0f;

	private const float FADE_OUT_MAX = 1f;
	private const float FADE_OUT_SPEED = 2f;
	private const int FADE_OUT_TO_BACK = 1;
	private const int FADE_OUT_TO_PLAY = 2;
	/// <summary>
	/// Chooses which scene to load when the fade-out timer reaches zero. Zero means neither.
	/// </summary>
	private int fadeOutTo = 0;
	private float fadeOutTimer = 0f;

	/// <summary>
	/// Extra tile columns and rows that CreateLevel adds around the grid that fits the screen: one
	/// on each side.
	/// </summary>
	private const int TILEMAP_BORDER_SIZE = 2;
	/// <summary>
	/// Row-major grid: the cell at column x and row y is stored at x + y * tilemapWidth.
	/// </summary>
	private GameObject[] tilemap;
	/// <summary>
	/// tilemapBottomLeft is the centre of cell (0,0). tilemapTopRight lies one tile beyond the
	/// centre of the last column and the last row, so tilemapTopRight minus k tiles is the centre
	/// of column width-k or row height-k.
	/// </summary>
	private Vector3 tilemapBottomLeft, tilemapTopRight, tileSize;
	private int tilemapWidth, tilemapHeight;

	/// <summary>
	/// Enemy placement grid. Wave w starts ENEMIES_BORDER_HEIGHT * (w + 1) rows up and spans
	/// ENEMIES_WAVE_HEIGHT rows, giving rows 5 to 7, 10 to 12 and 15 to 17. Columns skip
	/// ENEMIES_BORDER_WIDTH on each side.
	/// </summary>
	private const int ENEMIES_BORDER_WIDTH = 2;
	private const int ENEMIES_BORDER_HEIGHT = 5;
	private const int ENEMIES_WAVE_HEIGHT = 3;
	/// <summary>
	/// Enemy count per wave, 51 in total. The array length sets the number of waves, and each entry
	/// pairs with the ENEMY_TYPES row of the same index.
	/// </summary>
	private readonly int[] ENEMIES_IN_WAVE = new int[] { 24, 18, 9 };
	/// <summary>
	/// One row per wave. An entry is picked uniformly, so repeated entries weight the odds: wave 0
	/// yields type 4 (Swampy) in 8 of 12 draws and type 5 (Skeleton) in 4.
	/// </summary>
	private readonly int[,] ENEMY_TYPES = new int[,] { { 4, 4, 4, 4,	4, 4, 4, 4,	5, 5, 5, 5 }, 
													   { 4, 5, 6, 6,	6, 6, 9, 9,	9, 11, 11, 11 }, 
													   { 12, 12, 12, 12,	12, 13, 13, 13,	13, 13, 16, 16 }	};
	/// <summary>
	/// Level and experience per enemy type, indexed by the ENEMY_ constants.
	/// </summary>
	private readonly int[] ENEMY_LEVELS = new int[] { -1, -1, -1, 1, 1, 2, 3, 3, 6, 6, 6, 7, 8, 9, 9, 9, 10 };
	private readonly int[] ENEMY_EXPERIENCES = new int[] { -1, -1, -1, 1, 1, 2, 3, 3, 6, 6, 7, 8, 8, 9, 9, 9, 10 };
	private GameObject[] enemies;
	/// <summary>
	/// Per-level copy of ENEMY_TYPES, with the random substitutions from CreateEnemies applied.
	/// </summary>
	private int[,] enemyTypes;
	/// <summary>
	/// In single player this holds the boss from CreateEnemyBoss. In multiplayer OnPlayerReady
	/// fills it with the evil hero.
	/// </summary>
	private GameObject enemyBoss;

	private const int ITEMS_BORDER_WIDTH = 2;
	private const int ITEMS_BORDER_HEIGHT = 5;
	/// <summary>
	/// Items to spawn, one object each. A type listed twice spawns twice.
	/// </summary>
	private readonly int[] ITEM_TYPES = new int[] { ITEM_SPELLBOOK, ITEM_SPELLBOOK, ITEM_PARTY, ITEM_SHIELD, ITEM_SHIELD, ITEM_KNIGHT_SWORD, ITEM_KNIGHT_SWORD, ITEM_SCROLL, ITEM_SCROLL };
	private GameObject[] items;

	private GameObject hero;
	private GameObject textStatsBackground;
	private GameObject textStatsLevel1stDigit, textStatsLevel2ndDigit;

	/// <summary>
	/// Settings for the results window: it slides upward and fades in over 1 / 1.5 seconds, and it
	/// lists GAME_OVER_WINDOW_TEXTS label sprites.
	/// </summary>
	private const float GAME_OVER_WINDOW_ANIMATION_SPEED = 12.5f;
	private const float GAME_OVER_WINDOW_FADE_IN_SPEED = 1.5f;
	private const float GAME_OVER_WINDOW_FADE_IN_START = 1f;
	private const int GAME_OVER_WINDOW_TEXTS = 5;
	private bool isGameOverWindowAnimation = false;
	private float gameOverWindowFadeInTimer = 0f;
	private Vector3 gameOverWindowAnimationStartPosition, gameOverWindowAnimationEndPosition;
	/// <summary>
	/// Digit sprites for the four numbers on the results window. CreateNumbers fills this array
	/// from its end backwards.
	/// </summary>
	private GameObject[] gameOverWindowNumbers;
	private GameObject[] gameOverWindowTexts;
	private GameObject gameOverWindow;

	private const float BUTTON_ANIMATION_SPEED = 10f;
	private const float BUTTON_ANIMATION_SCALE = 10f;
	private const int BUTTON_ANIMATION_BACK = 1;
	private const int BUTTON_ANIMATION_PLAY = 2;
	/// <summary>
	/// Which button is pulsing: 0 for none, otherwise BUTTON_ANIMATION_BACK or
	/// BUTTON_ANIMATION_PLAY. While it is non-zero, further clicks are ignored.
	/// </summary>
	private int buttonAnimationType = 0;
	private float buttonAnimationTimer = 0f;

	/// <summary>
	/// cameraChangePosition is the hero height that starts a camera scroll. cameraChangeTimer
	/// counts the remaining scroll distance down to zero.
	/// </summary>
	private float cameraChangePosition;
	private float cameraChangeTimer = 0f;
	private float CAMERA_CHANGE_SPEED = 4f;

	/// <summary>
	/// The timers here are array indexes, not seconds: one enemy or item is advanced per frame
	/// until the index reaches the array length.
	/// </summary>
	private bool isGameOverEnemiesAnimation = false;
	private int gameOverEnemiesAnimationTimer = 0;
	private bool isGameOverItemsAnimation = false;
	private int gameOverItemsAnimationTimer = 0;

	private GameManager gameManager;
	private SoundManager soundManager;

	/// <summary>
	/// Fills the grid. Column 0 and the last column get side wall pieces, and every other cell gets
	/// floor: plain floor in 8 of 10 draws, otherwise one of three variants chosen evenly, so about
	/// 6.7% each.
	/// </summary>
	void CreateTilemap() {
		for (int tilemapY = 0; tilemapY < tilemapHeight; tilemapY++) {
			for (int tilemapX = 0; tilemapX < tilemapWidth; tilemapX++) {
				Vector3 position = tilemapBottomLeft;
				position.x += tilemapX * tileSize.x;
				position.y += tilemapY * tileSize.y;
				position.z = Z_LAYER_FLOOR;
				if (tilemapX == 0) {
					tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(WallSideLeftMid, position, Quaternion.identity);
				} else if (tilemapX == tilemapWidth - 1) {
					tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(WallSideRightMid, position, Quaternion.identity);
				} else {
					// Both values are drawn for every interior cell, even when only floorTile is
					// used.
					int floorTile = Random.Range(0, 10);
					int floorTileType = Random.Range(0, 3);
					if (floorTile < 8) {
						tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(FloorTile, position, Quaternion.identity);
					} else {
						if (floorTileType == 0) {
							tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(FloorTileSmall, position, Quaternion.identity);
						} else if (floorTileType == 1) {
							tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(FloorTileMidHorizontal, position, Quaternion.identity);
						} else if (floorTileType == 2) {
							tilemap[tilemapX + tilemapY * tilemapWidth] = Instantiate(FloorTileMidVertical, position, Quaternion.identity);
						} else {

						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Draws the fixed decoration at the top of the grid: three rows of wall with an opened
	/// doorway, the carpet, a chest, the stats background and two skulls. Every row has exactly
	/// tilemapWidth pieces. For example, with tilemapWidth 20, wallDoorWidthLeft is (20-11)/2 = 4
	/// and wallDoorWidthRight is 9-4 = 5, and the fixed pieces make up the other 11 columns.
	/// </summary>
	public void CreateOverlaymap() {
		int wallBottomBanner = Random.Range(0, 4);

		const int DOORS_LENGTH = 6;
		// Splits the free wall columns around the door. When the count is odd, the right side
		// takes the extra column.
		int wallDoorWidthLeft = (tilemapWidth - 5 - DOORS_LENGTH) / 2;
		int wallDoorWidthRight = (tilemapWidth - DOORS_LENGTH - 5) - wallDoorWidthLeft;
		// Bottom wall row, three tiles below tilemapTopRight, which is row height-3. It starts at
		// column 0 because tilemapTopRight.x minus tilemapWidth tiles is the centre of column 0.
		Vector3 position = tilemapTopRight;
		position.x -= tileSize.x * tilemapWidth;
		position.y -= tileSize.y * (TILEMAP_BORDER_SIZE + 1);
		position.z = Z_LAYER_WALLS;
		Instantiate(WallSideLeftMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallBottomLeft, position, Quaternion.identity);
		position.x += tileSize.x;
		for (int wallX = 0; wallX < wallDoorWidthLeft; wallX++) {
			Instantiate(WallBottomMid, position, Quaternion.identity);
			position.x += tileSize.x;
		}
		// One banner colour is chosen per level and used on both sides of the door.
		if (wallBottomBanner == 0) {
			Instantiate(WallBottomBannerBlue, position, Quaternion.identity);
		} else if (wallBottomBanner == 1) {
			Instantiate(WallBottomBannerGreen, position, Quaternion.identity);
		} else if (wallBottomBanner == 2) {
			Instantiate(WallBottomBannerRed, position, Quaternion.identity);
		} else if (wallBottomBanner == 3) {
			Instantiate(WallBottomBannerYellow, position, Quaternion.identity);
		} else {

		}
		position.x += tileSize.x;
		Instantiate(DoorLeftBottom, position, Quaternion.identity);
		position.x += tileSize.x;
		// The opened-door pieces sit on FLOOR2, behind the walls, and z returns to the wall layer
		// after them.
		position.z = Z_LAYER_FLOOR2;
		Instantiate(DoorOpenedBottomLeft, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorOpenedBottomMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorOpenedBottomRight, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorRightBottom, position, Quaternion.identity);
		position.x += tileSize.x;
		position.z = Z_LAYER_WALLS;
		if (wallBottomBanner == 0) {
			Instantiate(WallBottomBannerBlue, position, Quaternion.identity);
		} else if (wallBottomBanner == 1) {
			Instantiate(WallBottomBannerGreen, position, Quaternion.identity);
		} else if (wallBottomBanner == 2) {
			Instantiate(WallBottomBannerRed, position, Quaternion.identity);
		} else if (wallBottomBanner == 3) {
			Instantiate(WallBottomBannerYellow, position, Quaternion.identity);
		} else {

		}
		position.x += tileSize.x;
		for (int wallX = 0; wallX < wallDoorWidthRight; wallX++) {
			Instantiate(WallBottomMid, position, Quaternion.identity);
			position.x += tileSize.x;
		}
		Instantiate(WallBottomRight, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallSideRightMid, position, Quaternion.identity);

		// Top wall row, row height-2. Its opened door pieces land in columns wallDoorWidthLeft+4
		// to +6, the same columns as the opened bottom pieces, so the doorway lines up.
		position = tilemapTopRight;
		position.x -= tileSize.x * tilemapWidth;
		position.y -= tileSize.y * TILEMAP_BORDER_SIZE;
		position.z = Z_LAYER_WALLS;
		Instantiate(WallSideLeftTop, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallTopLeft, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		for (int wallX = 0; wallX < wallDoorWidthLeft; wallX++) {
			Instantiate(WallTopMid, position, Quaternion.identity);
			position.x += tileSize.x;
		}
		Instantiate(WallTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorOpenedTopLeft, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorOpenedTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorOpenedTopRight, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		for (int wallX = 0; wallX < wallDoorWidthRight; wallX++) {
			Instantiate(WallTopMid, position, Quaternion.identity);
			position.x += tileSize.x;
		}
		Instantiate(WallTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallTopRight, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(WallSideRightTop, position, Quaternion.identity);

		// Row height-1: the position steps through the wall columns without drawing anything, then
		// places the three closed door top pieces above the same door columns.
		position = tilemapTopRight;
		position.x -= tileSize.x * tilemapWidth;
		position.z = Z_LAYER_WALLS;
		position.y -= tileSize.y * (TILEMAP_BORDER_SIZE - 1);
		position.x += tileSize.x;
		position.x += tileSize.x;
		for (int wallX = 0; wallX < wallDoorWidthLeft; wallX++) {
			position.x += tileSize.x;
		}
		position.x += tileSize.x;
		position.x += tileSize.x;
		Instantiate(DoorTopLeft, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorTopMid, position, Quaternion.identity);
		position.x += tileSize.x;
		Instantiate(DoorTopRight, position, Quaternion.identity);
		position.x += tileSize.x;
		position.x += tileSize.x;
		position.x += tileSize.x;
		position.x += tileSize.x;
		position.x += tileSize.x;

		// The carpet is centred horizontally at world x 0, halfway up the level height.
		position.x = 0f;
		position.y = screenHeight / 2f;
		position.z = Z_LAYER_FLOOR2;
		Instantiate(Carpet, position, Quaternion.identity);

		// The chest goes in the second column from the left (chestLineTilemapX = width-1) or from
		// the right (2). Its row is height-15 to height-4, since the integer Random.Range excludes
		// 16.
		int chestType = Random.Range(0, 2);
		int chestLineTilemapX = Random.Range(0, 2);
		if (chestLineTilemapX == 0) {
			chestLineTilemapX = tilemapWidth - 1;
		} else {
			chestLineTilemapX = 2;
		}
		int chestLineTilemapY = Random.Range(4, 16);
		position = tilemapTopRight;
		position.x -= tileSize.x * chestLineTilemapX;
		position.y -= tileSize.y * chestLineTilemapY;
		position.z = Z_LAYER_ITEMS;
		if (chestType == 1) {
			Instantiate(ChestEmpty, position, Quaternion.identity);
		} else {
			Instantiate(ChestFull, position, Quaternion.identity);
		}

		// The stats background sits in column 2, shifted left by half a digit width, at row 3 * 5
		// + 3 = 18, just above the third enemy wave. LateUpdate uses the same spot for the level
		// digits.
		position = tilemapBottomLeft;
		position.x += TILEMAP_BORDER_SIZE * tileSize.x;
		position.x -= Text4.GetComponent<SpriteRenderer>().bounds.size.x / 2f;
		position.y += (3 * ENEMIES_BORDER_HEIGHT + ENEMIES_WAVE_HEIGHT) * tileSize.y;
		position.z = Z_LAYER_GAME_OVER_WINDOW;
		textStatsBackground = Instantiate(WindowLevel, position, Quaternion.identity);
		// One skull at column 1, row 4, and another at column width-3, row height-4.
		position = tilemapBottomLeft;
		position.x += tileSize.x;
		position.y += (ENEMIES_BORDER_HEIGHT - 1) * tileSize.y;
		position.z = Z_LAYER_FLOOR2;
		Instantiate(Skull, position, Quaternion.identity);
		position = tilemapTopRight;
		position.x -= (TILEMAP_BORDER_SIZE + 1) * tileSize.x;
		position.y -= (ENEMIES_BORDER_HEIGHT - 1) * tileSize.y;
		position.z = Z_LAYER_FLOOR2;
		Instantiate(Skull, position, Quaternion.identity);
	}

	/// <summary>
	/// Picks a random type for a wave from its row of enemyTypes. The second dimension length is
	/// the number of choices, 12.
	/// </summary>
	private int GetEnemyType(int waveNumber) {
		return enemyTypes[waveNumber, Random.Range(0, enemyTypes.GetLength(1))];
	}

	/// <summary>
	/// Instantiates the prefab for enemyType into enemies[index], sets its level and experience,
	/// and starts it with a random direction in [-0.5, 0.5] on each axis and an integer from 50 to
	/// 99.
	/// </summary>
	private void CreateEnemy(int index, Vector3 position, int enemyType, int enemyLevel, int enemyExp) {
		switch (enemyType) {
			case ENEMY_TINY_ZOMBIE:
				enemies[index] = Instantiate(TinyZombie, position, Quaternion.identity);
				break;
			case ENEMY_GOBLIN:
				enemies[index] = Instantiate(Goblin, position, Quaternion.identity);
				break;
			case ENEMY_IMP:
				enemies[index] = Instantiate(Imp, position, Quaternion.identity);
				break;
			case ENEMY_SKELETON:
				enemies[index] = Instantiate(Skeleton, position, Quaternion.identity);
				break;
			case ENEMY_MUDDY:
				enemies[index] = Instantiate(Muddy, position, Quaternion.identity);
				break;
			case ENEMY_SWAMPY:
				enemies[index] = Instantiate(Swampy, position, Quaternion.identity);
				break;
			case ENEMY_ZOMBIE:
				enemies[index] = Instantiate(Zombie, position, Quaternion.identity);
				break;
			case ENEMY_ICE_ZOMBIE:
				enemies[index] = Instantiate(IceZombie, position, Quaternion.identity);
				break;
			case ENEMY_MASKED_ORC:
				enemies[index] = Instantiate(MaskedOrc, position, Quaternion.identity);
				break;
			case ENEMY_ORC_WARRIOR:
				enemies[index] = Instantiate(OrcWarrior, position, Quaternion.identity);
				break;
			case ENEMY_ORC_SHAMAN:
				enemies[index] = Instantiate(OrcShaman, position, Quaternion.identity);
				break;
			case ENEMY_NECROMANCER:
				enemies[index] = Instantiate(Necromancer, position, Quaternion.identity);
				break;
			case ENEMY_WOGOL:
				enemies[index] = Instantiate(Wogol, position, Quaternion.identity);
				break;
			case ENEMY_CHORT:
				enemies[index] = Instantiate(Chort, position, Quaternion.identity);
				break;
			case ENEMY_BIG_ZOMBIE:
				enemies[index] = Instantiate(BigZombie, position, Quaternion.identity);
				break;
			case ENEMY_OGRE:
				enemies[index] = Instantiate(Ogre, position, Quaternion.identity);
				break;
			case ENEMY_BIG_DEMON:
				enemies[index] = Instantiate(BigDemon, position, Quaternion.identity);
				break;
			default:
				break;
		}
		Enemy enemy = enemies[index].GetComponent<Enemy>();
		enemy.SetLevel(enemyLevel);
		enemy.SetExp(enemyExp);
		enemy.Run(new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f)), Random.Range(50, 100));
	}

	/// <summary>
	/// Creates every wave's enemies in order into one array, so each wave occupies a contiguous
	/// index range: 0 to 23, 24 to 41 and 42 to 50.
	/// </summary>
	private void CreateEnemies() {
		// Each substitution has a 5 in 10 chance. The copy into enemyTypes below applies a
		// substitution to every matching entry of every wave at once.
		bool replaceSwampy = Random.Range(0, 10) < 5;
		bool replaceZombie = Random.Range(0, 10) < 5;
		bool replaceOrcWarrior = Random.Range(0, 10) < 5;
		enemyTypes = new int[ENEMY_TYPES.GetLength(0), ENEMY_TYPES.GetLength(1)];
		for (int i = 0; i < ENEMY_TYPES.GetLength(0); i++) {
			for (int j = 0; j < ENEMY_TYPES.GetLength(1); j++) {
				enemyTypes[i, j] = ENEMY_TYPES[i, j];
				if (replaceSwampy && enemyTypes[i, j] == ENEMY_SWAMPY) {
					enemyTypes[i, j] = ENEMY_MUDDY;
				}
				if (replaceZombie && enemyTypes[i, j] == ENEMY_ZOMBIE) {
					enemyTypes[i, j] = ENEMY_ICE_ZOMBIE;
				}
				if (replaceOrcWarrior && enemyTypes[i, j] == ENEMY_ORC_WARRIOR) {
					enemyTypes[i, j] = ENEMY_MASKED_ORC;
				}
			}
		}

		// The array size is the sum of ENEMIES_IN_WAVE, and numberOfEnemies is then reused as the
		// running write index.
		int numberOfEnemies = 0;
		for (int i = 0; i < ENEMIES_IN_WAVE.Length; i++) {
			numberOfEnemies += ENEMIES_IN_WAVE[i];
		}
		enemies = new GameObject[numberOfEnemies];

		numberOfEnemies = 0;
		for (int waveNumber = 0; waveNumber < ENEMIES_IN_WAVE.Length; waveNumber++) {
			for (int i = 0; i < ENEMIES_IN_WAVE[waveNumber]; i++) {
				Vector3 position = tilemapBottomLeft;
				position.x += ENEMIES_BORDER_WIDTH * tileSize.x;
				position.y += (waveNumber * ENEMIES_BORDER_HEIGHT + ENEMIES_BORDER_HEIGHT) * tileSize.y;
				// The column is 2 to tilemapWidth-3, because the integer Random.Range excludes its
				// upper bound. The row offset within the wave is 0 to 2.
				position.x += Random.Range(0, tilemapWidth - 2 *  ENEMIES_BORDER_WIDTH) * tileSize.x;
				position.y += Random.Range(0, ENEMIES_WAVE_HEIGHT) * tileSize.y;
				// Staggers depth within a wave. The wave term adds ENEMIES_IN_WAVE.Length (3) per
				// wave.
				position.z = Z_LAYER_ENEMIES - Z_LAYER_DELTA * (i + ENEMIES_IN_WAVE.Length * waveNumber);
				int enemyType = GetEnemyType(waveNumber);
				CreateEnemy(numberOfEnemies, position, enemyType, ENEMY_LEVELS[enemyType], ENEMY_EXPERIENCES[enemyType]);
				numberOfEnemies++;
			}
		}
	}

	/// <summary>
	/// Single player boss: the KnightBlack prefab, centred at x 0 and placed two tiles above the
	/// level height. Its level is 5 to 14 and its experience 10 to 49.
	/// </summary>
	private void CreateEnemyBoss() {
		Vector3 position = tilemapBottomLeft;
		position.x = 0f;
		position.y += screenHeight + tileSize.y * 2;
		position.z = Z_LAYER_ENEMIES;
		enemyBoss = Instantiate(KnightBlack, position, Quaternion.identity);
		// The object is named EnemyBoss, the same name CreateEnemyHero uses.
		enemyBoss.name = "EnemyBoss";
		EnemyBoss enemy = enemyBoss.GetComponent<EnemyBoss>();
		enemy.SetLevel(Random.Range(5, 15));
		enemy.SetExp(Random.Range(10, 50));
	}

	/// <summary>
	/// Multiplayer opponent: the evil version of the hero type reported by GameManager, placed like
	/// the single player boss, with its level and experience taken from GameManager.
	/// </summary>
	private void CreateEnemyHero() {
		Vector3 position = tilemapBottomLeft;
		position.x = 0f;
		position.y += screenHeight + tileSize.y * 2;
		position.z = Z_LAYER_ENEMIES;
		switch (gameManager.GetHeroEvil()) {
			case HERO_KNIGHT_MALE:
				enemyBoss = Instantiate(KnightMaleEvil, position, Quaternion.identity);
				break;
			case HERO_KNIGHT_FEMALE:
				enemyBoss = Instantiate(KnightFemaleEvil, position, Quaternion.identity);
				break;
			case HERO_ELF_MALE:
				enemyBoss = Instantiate(ElfMaleEvil, position, Quaternion.identity);
				break;
			case HERO_ELF_FEMALE:
				enemyBoss = Instantiate(ElfFemaleEvil, position, Quaternion.identity);
				break;
			case HERO_WIZARD_MALE:
				enemyBoss = Instantiate(WizardMaleEvil, position, Quaternion.identity);
				break;
			case HERO_WIZARD_FEMALE:
				enemyBoss = Instantiate(WizardFemaleEvil, position, Quaternion.identity);
				break;
			default:
				break;
		}
		enemyBoss.name = "EnemyBoss";
		EnemyBoss enemy = enemyBoss.GetComponent<EnemyBoss>();
		enemy.SetLevel(gameManager.GetHeroEvilLevel());
		enemy.SetExp(gameManager.GetHeroEvilExp());
	}

	/// <summary>
	/// Places one item per ITEM_TYPES entry in the lower half of the level. The vertical range runs
	/// from row 5 up to about tilemapHeight / 2 - 10 rows higher, and it is a float, so items need
	/// not sit on tile centres.
	/// </summary>
	private void CreateItems() {
		items = new GameObject[ITEM_TYPES.Length];
		for (int i = 0; i < ITEM_TYPES.Length; i++) {
			Vector3 position = tilemapBottomLeft;
			// Most items use columns 2 to width-3. The party gift keeps two more columns clear on
			// each side: columns 4 to width-5.
			if (ITEM_TYPES[i] != ITEM_PARTY) {
				position.x += ITEMS_BORDER_WIDTH * tileSize.x;
				position.y += ITEMS_BORDER_HEIGHT * tileSize.y;
				position.x += Random.Range(0, tilemapWidth - 2 * ITEMS_BORDER_WIDTH) * tileSize.x;
				position.y += Random.Range(0f, tilemapHeight / 2f - 2 * ITEMS_BORDER_HEIGHT) * tileSize.y;
				position.z = Z_LAYER_ITEMS - Z_LAYER_DELTA * i;
			} else {
				position.x += (ITEMS_BORDER_WIDTH + 2) * tileSize.x;
				position.y += ITEMS_BORDER_HEIGHT * tileSize.y;
				position.x += Random.Range(0, tilemapWidth - 2 * (ITEMS_BORDER_WIDTH + 2)) * tileSize.x;
				position.y += Random.Range(0f, tilemapHeight / 2f - 2 * ITEMS_BORDER_HEIGHT) * tileSize.y;
				position.z = Z_LAYER_ITEMS - Z_LAYER_DELTA * i;
			}
			switch (ITEM_TYPES[i]) {
				case ITEM_KNIGHT_SWORD:
					items[i] = Instantiate(KnightSword, position, Quaternion.identity);
					break;
				case ITEM_PARTY:
					items[i] = Instantiate(Gift, position, Quaternion.identity);
					break;
				case ITEM_SCROLL:
					items[i] = Instantiate(Scroll, position, Quaternion.identity);
					break;
				case ITEM_SHIELD:
					items[i] = Instantiate(Shield, position, Quaternion.identity);
					break;
				case ITEM_SPELLBOOK:
					items[i] = Instantiate(Spellbook, position, Quaternion.identity);
					break;
				default:
					break;
			}
		}
	}

	/// <summary>
	/// Spawns the chosen hero at x 0, one sprite height above the bottom of the screen. It
	/// registers this object as the hero's listener and passes the hero its type and the three UI
	/// text fields.
	/// </summary>
	private void CreateHero(int heroType) {
		switch (heroType) {
			case HERO_KNIGHT_MALE:
				Vector3 heroMaleKnightSize = KnightMale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroMaleKnightPosition = new Vector3(0, screenBottomLeft.y + heroMaleKnightSize.y, 0);
				hero = Instantiate(KnightMale, heroMaleKnightPosition, Quaternion.identity);
				break;
			case HERO_KNIGHT_FEMALE:
				Vector3 heroFemaleKnightSize = KnightFemale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroFemaleKnightPosition = new Vector3(0, screenBottomLeft.y + heroFemaleKnightSize.y, 0);
				hero = Instantiate(KnightFemale, heroFemaleKnightPosition, Quaternion.identity);
				break;
			case HERO_ELF_MALE:
				Vector3 heroMaleElfSize = ElfMale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroMaleElfPosition = new Vector3(0, screenBottomLeft.y + heroMaleElfSize.y, 0);
				hero = Instantiate(ElfMale, heroMaleElfPosition, Quaternion.identity);
				break;
			case HERO_ELF_FEMALE:
				Vector3 heroFemaleElfSize = ElfFemale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroFemaleElfPosition = new Vector3(0, screenBottomLeft.y + heroFemaleElfSize.y, 0);
				hero = Instantiate(ElfFemale, heroFemaleElfPosition, Quaternion.identity);
				break;
			case HERO_WIZARD_MALE:
				Vector3 heroMaleWizardSize = WizardMale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroMaleWizardPosition = new Vector3(0, screenBottomLeft.y + heroMaleWizardSize.y, 0);
				hero = Instantiate(WizardMale, heroMaleWizardPosition, Quaternion.identity);
				break;
			case HERO_WIZARD_FEMALE:
				Vector3 heroFemaleWizardSize = WizardFemale.GetComponent<SpriteRenderer>().bounds.size;
				Vector3 heroFemaleWizardPosition = new Vector3(0, screenBottomLeft.y + heroFemaleWizardSize.y, 0);
				hero = Instantiate(WizardFemale, heroFemaleWizardPosition, Quaternion.identity);
				break;
			default:
				break;
		}
		hero.name = "Hero";
		Hero heroObject = hero.GetComponent<Hero>();
		heroObject.SetHeroListener(this);
		heroObject.SetHeroType(heroType);
		heroObject.SetUITexts(TextHeroLevel, TextHeroExp, TextPlayerName);
	}

	/// <summary>
	/// Sizes the grid from the floor tile sprite and the screen, then builds the level. The order
	/// matters: every Create method below reads the tile metrics set here, and CreateHero runs
	/// last.
	/// </summary>
	private void CreateLevel() {
		tileSize = FloorTile.GetComponent<SpriteRenderer>().bounds.size;
		// Whole tiles that fit the screen. For example, a screen 10 units wide with 1-unit tiles
		// gives 10 columns.
		tilemapWidth = (int)(screenWidth / tileSize.x);
		tilemapHeight = (int)(screenHeight / tileSize.y);
		tilemapBottomLeft = screenBottomLeft;
		// Centres the grid and moves to the centre of the first cell. In the example, x is -5 + 0
		// + 0.5 = -4.5, and topRight.x becomes 5.5.
		tilemapBottomLeft.x += (screenWidth - tilemapWidth * tileSize.x) / 2;
		tilemapBottomLeft.x += tileSize.x / 2;
		tilemapBottomLeft.y += (screenHeight - tilemapHeight * tileSize.y) / 2;
		tilemapBottomLeft.y += tileSize.y / 2;
		tilemapTopRight.x = tilemapBottomLeft.x + tilemapWidth * tileSize.x;
		tilemapTopRight.y = tilemapBottomLeft.y + tilemapHeight * tileSize.y;
		// Adds one border column or row on every side. In the example, bottomLeft.x becomes -5.5,
		// topRight.x 6.5 and the width 12, so the two side wall columns are centred half a tile
		// beyond the screen edges.
		tilemapBottomLeft.x -= tileSize.x * (TILEMAP_BORDER_SIZE - 1);
		tilemapBottomLeft.y -= tileSize.y * (TILEMAP_BORDER_SIZE - 1);
		tilemapTopRight.x += tileSize.x * (TILEMAP_BORDER_SIZE - 1);
		tilemapTopRight.y += tileSize.y * (TILEMAP_BORDER_SIZE - 1);
		tilemapWidth += TILEMAP_BORDER_SIZE;
		tilemapHeight += TILEMAP_BORDER_SIZE;
		tilemap = new GameObject[tilemapWidth * tilemapHeight];

		CreateTilemap();
		CreateOverlaymap();
		CreateEnemies();
		// In multiplayer the opponent is created later, in OnPlayerReady.
		if (!gameManager.IsMultiplayer()) {
			CreateEnemyBoss();
		}
		CreateItems();
		CreateHero(gameManager.GetHero());
	}

	/// <summary>
	/// Writes the digits of a non-negative value into gameOverWindowNumbers, stepping index
	/// backwards and moving the position left by each digit's width plus deltaX. It returns the new
	/// index so the next call continues below it. For example, 305 with index 9 fills slots 8, 7
	/// and 6 with 5, 0 and 3 and returns 6.
	/// </summary>
	private int CreateNumbers(int index, int value, Vector3 position, float deltaX) {
		do {
			// The do-while draws one digit even when the value is 0.
			index--;
			// Splits the value into decimal digits, lowest digit first.
			switch (value % 10) {
				case 0:
					gameOverWindowNumbers[index] = Instantiate(Text0, position, Quaternion.identity);
					break;
				case 1:
					gameOverWindowNumbers[index] = Instantiate(Text1, position, Quaternion.identity);
					break;
				case 2:
					gameOverWindowNumbers[index] = Instantiate(Text2, position, Quaternion.identity);
					break;
				case 3:
					gameOverWindowNumbers[index] = Instantiate(Text3, position, Quaternion.identity);
					break;
				case 4:
					gameOverWindowNumbers[index] = Instantiate(Text4, position, Quaternion.identity);
					break;
				case 5:
					gameOverWindowNumbers[index] = Instantiate(Text5, position, Quaternion.identity);
					break;
				case 6:
					gameOverWindowNumbers[index] = Instantiate(Text6, position, Quaternion.identity);
					break;
				case 7:
					gameOverWindowNumbers[index] = Instantiate(Text7, position, Quaternion.identity);
					break;
				case 8:
					gameOverWindowNumbers[index] = Instantiate(Text8, position, Quaternion.identity);
					break;
				case 9:
					gameOverWindowNumbers[index] = Instantiate(Text9, position, Quaternion.identity);
					break;
				default:
					break;
			}
			position.x -= gameOverWindowNumbers[index].GetComponent<SpriteRenderer>().bounds.size.x + deltaX;
			value /= 10;
		} while (value != 0);

		return index;
	}

	/// <summary>
	/// Counts decimal digits with the same do-while, so 0 counts as 1 and 305 as 3. It must agree
	/// with CreateNumbers so the digit array is exactly full.
	/// </summary>
	private int GetNumberOfDigits(int value) {
		int numberOfDigits = 0;
		do {
			value /= 10;
			numberOfDigits++;
		} while (value != 0);

		return numberOfDigits;
	}

	/// <summary>
	/// Button handler. It plays the click sound and starts the Back pulse; Update then fades out
	/// and loads the Main scene. It does nothing while a pulse is already running.
	/// </summary>
	public void OnClickBack() {
		if (buttonAnimationType == 0) {
			soundManager.PlayButtonSfx();
			buttonAnimationType = BUTTON_ANIMATION_BACK;
		}
	}

	/// <summary>
	/// Like OnClickBack, but it also calls SetNoSleep and leads to a replay.
	/// </summary>
	public void OnClickPlay() {
		if (buttonAnimationType == 0) {
			soundManager.PlayButtonSfx();
			gameManager.SetNoSleep();
			buttonAnimationType = BUTTON_ANIMATION_PLAY;
		}
	}

	/// <summary>
	/// Ends the level: records the score, tells GameManager about multiplayer, builds the results
	/// window, its labels, its digits and the two buttons, all invisible, and sets STOP. Update
	/// then slides the whole group up and fades it in. A non-zero status counts as a victory.
	/// </summary>
	public void OnLevelCompleted(int level, int exp, int score, int status) {
		// Any call after the first is ignored, so the window is never built twice.
		if (state == STATE_STOP) {
			return;
		}

		if (status != 0) {
			gameManager.SetScoreToLeaderboard(score, true);
		} else {
			gameManager.SetScoreToLeaderboard(score, false);
		}
		if (gameManager.IsMultiplayer()) {
			// In multiplayer the experience is sent multiplied by 100.
			gameManager.SendPlayerQuit(exp * 100);
		} 
		gameManager.SetSleep();

		Vector3 position = Camera.main.transform.position;
		// The window is created at the camera height on the hidden layer. The target position is
		// then raised by a sixth of the window height and moved to the window layer.
		gameOverWindowAnimationEndPosition = new Vector3(0, position.y, Z_LAYER_HIDDEN);
		gameOverWindow = Instantiate(WindowGameOver, gameOverWindowAnimationEndPosition, Quaternion.identity);
		Vector3 windowSize = gameOverWindow.GetComponent<SpriteRenderer>().bounds.size;
		gameOverWindowAnimationEndPosition.y += windowSize.y / 6f;
		gameOverWindowAnimationEndPosition.z = Z_LAYER_GAME_OVER_WINDOW;
		// Subtracting GAME_OVER_WINDOW_FADE_IN_START lowers alpha by one, so an opaque sprite
		// starts fully transparent. The same is done for every label, digit and button below.
		Color alpha = gameOverWindow.GetComponent<SpriteRenderer>().color;
		alpha.a -= GAME_OVER_WINDOW_FADE_IN_START;
		gameOverWindow.GetComponent<SpriteRenderer>().color = alpha;
		// The slide starts at half the world y of a viewport point built from the camera's y.
		// Update only moves the window upward, so a start at or above the target snaps there on
		// the first frame.
		Vector3 gameOverWindowY = Camera.main.ViewportToWorldPoint(new Vector3(0, position.y, 0));
		gameOverWindowAnimationStartPosition = gameOverWindowAnimationEndPosition;
		gameOverWindowAnimationStartPosition.y = gameOverWindowY.y / 2f;
		gameOverWindow.transform.position = gameOverWindowAnimationStartPosition;

		// The digit array is sized to the total digit count of the four numbers, and CreateNumbers
		// fills it from the end.
		int numberOfWindowNumbers = GetNumberOfDigits(score);
		numberOfWindowNumbers += GetNumberOfDigits(gameManager.GetHighScore());
		numberOfWindowNumbers += GetNumberOfDigits(gameManager.GetWins());
		numberOfWindowNumbers += GetNumberOfDigits(gameManager.GetGames());
		gameOverWindowTexts = new GameObject[GAME_OVER_WINDOW_TEXTS];

		position = gameOverWindow.transform.position;
		// The title goes 3/9 of the window height below its top edge. The four labels follow in
		// steps of 1/8 of the height, starting from the window's left edge.
		position.y += windowSize.y / 2f - 3f * (windowSize.y / 9f);
		if (status != 0) {
			gameOverWindowTexts[0] = Instantiate(TextVictory, position, Quaternion.identity);
		} else {
			gameOverWindowTexts[0] = Instantiate(TextDefeat, position, Quaternion.identity);
		}
		position.x -= windowSize.x / 2;
		position.y -= windowSize.y / 8f;
		gameOverWindowTexts[1] = Instantiate(TextScore, position, Quaternion.identity);
		position.y -= windowSize.y / 8f;
		gameOverWindowTexts[2] = Instantiate(TextBest, position, Quaternion.identity);
		position.y -= windowSize.y / 8f;
		gameOverWindowTexts[3] = Instantiate(TextWins, position, Quaternion.identity);
		position.y -= windowSize.y / 8f;
		gameOverWindowTexts[4] = Instantiate(TextGamesPlayed, position, Quaternion.identity);
		position.y -= windowSize.y / 8f;

		gameOverWindowNumbers = new GameObject[numberOfWindowNumbers];

		// The numbers start at the window's right edge, 4/9 below the top, one row per number in
		// 1/8 steps. Digit spacing is 1/16 of the score label's width.
		position = gameOverWindow.transform.position;
		position.x += windowSize.x / 2f;
		position.y += windowSize.y / 2f - 4f * (windowSize.y / 9f);
		numberOfWindowNumbers = CreateNumbers(numberOfWindowNumbers, score, position, gameOverWindowTexts[1].GetComponent<SpriteRenderer>().bounds.size.x / 16f);
		position.y -= windowSize.y / 8f;
		numberOfWindowNumbers = CreateNumbers(numberOfWindowNumbers, gameManager.GetHighScore(), position, gameOverWindowTexts[1].GetComponent<SpriteRenderer>().bounds.size.x / 16f);
		position.y -= windowSize.y / 8f;
		numberOfWindowNumbers = CreateNumbers(numberOfWindowNumbers, gameManager.GetWins(), position, gameOverWindowTexts[1].GetComponent<SpriteRenderer>().bounds.size.x / 16f);
		position.y -= windowSize.y / 8f;
		numberOfWindowNumbers = CreateNumbers(numberOfWindowNumbers, gameManager.GetGames(), position, gameOverWindowTexts[1].GetComponent<SpriteRenderer>().bounds.size.x / 16f);

		// Moves every label except the title right by half its own width plus half the score
		// label's width, and puts all of them on the text layer.
		for (int i = 0; i < gameOverWindowTexts.Length; i++) {
			if (gameOverWindowTexts[i]) {
				alpha = gameOverWindowTexts[i].GetComponent<SpriteRenderer>().color;
				alpha.a -= GAME_OVER_WINDOW_FADE_IN_START;
				gameOverWindowTexts[i].GetComponent<SpriteRenderer>().color = alpha;
				position = gameOverWindowTexts[i].transform.position;
				if (i != 0) {
					position.x += gameOverWindowTexts[i].GetComponent<SpriteRenderer>().bounds.size.x / 2 + gameOverWindowTexts[1].GetComponent<SpriteRenderer>().bounds.size.x / 2;
				}
				position.z = Z_LAYER_GAME_OVER_TEXTS;
				gameOverWindowTexts[i].transform.position = position;
			}
		}
		for (int i = 0; i < gameOverWindowNumbers.Length; i++) {
			if (gameOverWindowNumbers[i]) {
				alpha = gameOverWindowNumbers[i].GetComponent<SpriteRenderer>().color;
				alpha.a -= GAME_OVER_WINDOW_FADE_IN_START;
				gameOverWindowNumbers[i].GetComponent<SpriteRenderer>().color = alpha;
				position = gameOverWindowNumbers[i].transform.position;
				// Moves each digit left by half its own width plus half the title's width.
				position.x -= gameOverWindowNumbers[i].GetComponent<SpriteRenderer>().bounds.size.x / 2f + gameOverWindowTexts[0].GetComponent<SpriteRenderer>().bounds.size.x / 2f;
				position.z = Z_LAYER_GAME_OVER_TEXTS;
				gameOverWindowNumbers[i].transform.position = position;
			}
		}

		// The two buttons sit either side of x 0, each half a button width plus 1/14 of a width
		// from the centre, one button height below the window's lower edge.
		position = gameOverWindow.transform.position;
		position.z = Z_LAYER_HIDDEN;
		Vector3 buttonSize = ButtonBack.GetComponent<Image>().sprite.bounds.size;
		alpha = ButtonBack.GetComponent<Image>().color;
		alpha.a -= GAME_OVER_WINDOW_FADE_IN_START;
		ButtonBack.GetComponent<Image>().color = alpha;
		position.x = -(buttonSize.x / 2f + buttonSize.x / 14f);
		position.y -= windowSize.y / 2f + buttonSize.y;
		position.z = Z_LAYER_GAME_OVER_WINDOW;
		ButtonBack.transform.position = position;
		ButtonBack.SetActive(true);
		alpha = ButtonPlay.GetComponent<Image>().color;
		alpha.a -= GAME_OVER_WINDOW_FADE_IN_START;
		ButtonPlay.GetComponent<Image>().color = alpha;
		position.x = buttonSize.x / 2f + buttonSize.x / 14f;
		position.z = Z_LAYER_GAME_OVER_WINDOW;
		ButtonPlay.transform.position = position;
		ButtonPlay.SetActive(true);

		// Starts the fade-in and the slide. STOP blocks further calls to this method and any
		// further mouse placement.
		gameOverWindowFadeInTimer = GAME_OVER_WINDOW_FADE_IN_START;
		isGameOverWindowAnimation = true;
		state = STATE_STOP;
	}

	/// <summary>
	/// Multiplayer start: creates the opposing evil hero and starts both characters at once.
	/// </summary>
	public void OnPlayerReady() {
		CreateEnemyHero();
		Hero heroHero = hero.GetComponent<Hero>();
		EnemyBoss enemyHero = enemyBoss.GetComponent<EnemyBoss>();
		heroHero.Run();
		enemyHero.Run();
	}

	/// <summary>
	/// Runs after Update each frame. It starts a camera scroll when the hero passes
	/// cameraChangePosition, then rebuilds the hero level display.
	/// </summary>
	public void LateUpdate() {
		Hero heroHero = hero.GetComponent<Hero>();
		// Stops the hero and makes Update scroll by half the level height, which is one viewport
		// height. The threshold is then doubled.
		if (heroHero.GetPosition().y > cameraChangePosition) {
			heroHero.Stop();
			cameraChangeTimer = screenHeight / 2f;
			cameraChangePosition += cameraChangePosition;
		}

		int heroLevel = heroHero.GetLevel();
		Vector3 position = tilemapBottomLeft;
		position.x += TILEMAP_BORDER_SIZE * tileSize.x;
		position.y += (3 * ENEMIES_BORDER_HEIGHT + ENEMIES_WAVE_HEIGHT) * tileSize.y;
		position.z = Z_LAYER_GAME_OVER_TEXTS;
		// A single digit is shifted left by half a digit width. A two-digit level keeps its ones
		// digit at the base x and puts the tens digit one digit width further left; for example,
		// level 12 shows "1" to the left of "2".
		if (heroLevel < 10) {
			position.x -= Text4.GetComponent<SpriteRenderer>().bounds.size.x / 2.0f;
		}
		// The previous digits are destroyed and recreated every frame. The new digit reuses the
		// old digit's y, so the offset that Update's camera scroll added is kept.
		if (textStatsLevel1stDigit != null) {
			position.y = textStatsLevel1stDigit.transform.position.y;
			Destroy(textStatsLevel1stDigit);
		}
		if (textStatsLevel2ndDigit != null) {
			Destroy(textStatsLevel2ndDigit);
		}
		if (heroLevel % 10 == 0) {
			textStatsLevel1stDigit = Instantiate(Text0, position, Quaternion.identity);
		} else if (heroLevel % 10 == 1) {
			textStatsLevel1stDigit = Instantiate(Text1, position, Quaternion.identity);
		} else if (heroLevel % 10 == 2) {
			textStatsLevel1stDigit = Instantiate(Text2, position, Quaternion.identity);
		} else if (heroLevel % 10 == 3) {
			textStatsLevel1stDigit = Instantiate(Text3, position, Quaternion.identity);
		} else if (heroLevel % 10 == 4) {
			textStatsLevel1stDigit = Instantiate(Text4, position, Quaternion.identity);
		} else if (heroLevel % 10 == 5) {
			textStatsLevel1stDigit = Instantiate(Text5, position, Quaternion.identity);
		} else if (heroLevel % 10 == 6) {
			textStatsLevel1stDigit = Instantiate(Text6, position, Quaternion.identity);
		} else if (heroLevel % 10 == 7) {
			textStatsLevel1stDigit = Instantiate(Text7, position, Quaternion.identity);
		} else if (heroLevel % 10 == 8) {
			textStatsLevel1stDigit = Instantiate(Text8, position, Quaternion.identity);
		} else if (heroLevel % 10 == 9) {
			textStatsLevel1stDigit = Instantiate(Text9, position, Quaternion.identity);
		}
		if (heroLevel >= 10) {
			position.x -= Text0.GetComponent<SpriteRenderer>().bounds.size.x;
			if (heroLevel / 10 == 0) {
				textStatsLevel2ndDigit = Instantiate(Text0, position, Quaternion.identity);
			} else if (heroLevel / 10 == 1) {
				textStatsLevel2ndDigit = Instantiate(Text1, position, Quaternion.identity);
			} else if (heroLevel / 10 == 2) {
				textStatsLevel2ndDigit = Instantiate(Text2, position, Quaternion.identity);
			} else if (heroLevel / 10 == 3) {
				textStatsLevel2ndDigit = Instantiate(Text3, position, Quaternion.identity);
			} else if (heroLevel / 10 == 4) {
				textStatsLevel2ndDigit = Instantiate(Text4, position, Quaternion.identity);
			} else if (heroLevel / 10 == 5) {
				textStatsLevel2ndDigit = Instantiate(Text5, position, Quaternion.identity);
			} else if (heroLevel / 10 == 6) {
				textStatsLevel2ndDigit = Instantiate(Text6, position, Quaternion.identity);
			} else if (heroLevel / 10 == 7) {
				textStatsLevel2ndDigit = Instantiate(Text7, position, Quaternion.identity);
			} else if (heroLevel / 10 == 8) {
				textStatsLevel2ndDigit = Instantiate(Text8, position, Quaternion.identity);
			} else if (heroLevel / 10 == 9) {
				textStatsLevel2ndDigit = Instantiate(Text9, position, Quaternion.identity);
			}
		}
	}

	/// <summary>
	/// Looks up the GameManager and SoundManager objects by name, then builds the level and starts
	/// the fade-in. CreateLevel needs gameManager set first.
	/// </summary>
	public void Start() {
		gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
		gameManager.SetGameLevelListener(this);
		soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();
		screenBottomLeft = Camera.main.ViewportToWorldPoint(new Vector3(0, 0, 0));
		// The viewport runs from y 0 to 2, so the level is two viewport heights tall and
		// screenHeight / 2 equals one viewport height.
		screenTopRight = Camera.main.ViewportToWorldPoint(new Vector3(1, 2, 0));
		screenWidth = screenTopRight.x - screenBottomLeft.x;
		screenHeight = screenTopRight.y - screenBottomLeft.y;
		CreateLevel();
		fadeInTimer = FADE_IN_MAX;
	}

	public void Update() {
		// Camera scroll: each frame moves the camera, the stats background and the level digits up
		// by deltaTime * 4. Only the camera is capped, at screenHeight / 2. With screenHeight 20
		// the timer starts at 10, so the scroll lasts about 2.5 seconds.
		if (cameraChangeTimer != 0) {
			float delta = Time.deltaTime * CAMERA_CHANGE_SPEED;
			cameraChangeTimer -= delta;
			if (cameraChangeTimer < 0) {
				cameraChangeTimer = 0;
			}
			Vector3 position = Camera.main.transform.position;
			position.y += delta;
			if (position.y > screenHeight / 2f) {
				position.y = screenHeight / 2f;
			}
			Camera.main.transform.position = position;
			position = textStatsBackground.transform.position;
			position.y += delta;
			textStatsBackground.transform.position = position;
			if (textStatsLevel1stDigit != null) {
				position = textStatsLevel1stDigit.transform.position;
				position.y += delta;
				textStatsLevel1stDigit.transform.position = position;
			}
			if (textStatsLevel2ndDigit != null) {
				position = textStatsLevel2ndDigit.transform.position;
				position.y += delta;
				textStatsLevel2ndDigit.transform.position = position;
			}
			// When the scroll ends, single player restarts the hero and the boss. Multiplayer
			// marks the hero ready and notifies GameManager instead.
			if (cameraChangeTimer == 0) {
				Hero heroHero = hero.GetComponent<Hero>();
				if (!gameManager.IsMultiplayer()) {
					EnemyBoss enemyHero = enemyBoss.GetComponent<EnemyBoss>();
					heroHero.Run();
					enemyHero.Run();
				} else {
					heroHero.Ready();
				}
				if (gameManager.IsMultiplayer()) {
					gameManager.SendPlayerReady2();
				}
			}
		}

		// Fade-in: alpha equals the remaining timer, and the Fade image is deactivated once it
		// reaches zero.
		if (fadeInTimer != 0) {
			fadeInTimer -= Time.deltaTime * FADE_IN_SPEED;
			if (fadeInTimer < 0) {
				fadeInTimer = 0;
			}
			Color alpha = Fade.GetComponent<Image>().color;
			alpha.a = fadeInTimer;
			Fade.GetComponent<Image>().color = alpha;
			if (fadeInTimer == 0) {
				Fade.SetActive(false);
			}
		}

		// Fade-out: alpha rises as 1 - timer. At zero, Back loads Main. Play reloads Battle in
		// single player; in multiplayer it sets the restart flag and loads Main.
		if (fadeOutTimer != 0) {
			fadeOutTimer -= Time.deltaTime * FADE_OUT_SPEED;
			if (fadeOutTimer < 0) {
				fadeOutTimer = 0;
			}
			Color alpha = Fade.GetComponent<Image>().color;
			alpha.a = FADE_OUT_MAX - fadeOutTimer;
			Fade.GetComponent<Image>().color = alpha;
			if (fadeOutTimer == 0) {
				if (fadeOutTo == FADE_OUT_TO_BACK) {
					SceneManager.LoadScene("Main");
				} else if (fadeOutTo == FADE_OUT_TO_PLAY) {
					if (!gameManager.IsMultiplayer()) {
						SceneManager.LoadScene("Battle");
					} else {
						gameManager.SetMultiplayerRestart(true);
						SceneManager.LoadScene("Main");
					}
				} else {

				}
			}
		}

		// Button pulse: the scale is 1 + sin(t) / 10, with t growing by 10 per second, so it peaks
		// at 1.1. The pulse ends when sin(t) drops to zero or below, after t passes pi, about 0.31
		// seconds.
		if (buttonAnimationType != 0) {
			bool endAnimationFlag = false;
			buttonAnimationTimer += Time.deltaTime * BUTTON_ANIMATION_SPEED;
			float scale = Mathf.Sin(buttonAnimationTimer) / BUTTON_ANIMATION_SCALE;
			if (scale <= 0) {
				endAnimationFlag = true;
				scale = 0;
			}
			scale = 1f + scale;
			if (buttonAnimationType == BUTTON_ANIMATION_BACK) {
				ButtonBack.transform.localScale = new Vector3(scale, scale, 1f);
			} else if (buttonAnimationType == BUTTON_ANIMATION_PLAY) {
				ButtonPlay.transform.localScale = new Vector3(scale, scale, 1f);
			} else {

			}
			if (endAnimationFlag) {
				if (buttonAnimationType == BUTTON_ANIMATION_PLAY) {
					fadeOutTo = FADE_OUT_TO_PLAY;
					fadeOutTimer = FADE_OUT_MAX;
					// The Fade image is moved to the camera's current height before it appears,
					// because the camera may have scrolled away from its start.
					Vector3 scrollPos = Camera.main.transform.position;
					Vector3 fadePos = Fade.transform.position;
					fadePos.y = scrollPos.y;
					Fade.transform.position = fadePos;
					Fade.SetActive(true);
				} else if (buttonAnimationType == BUTTON_ANIMATION_BACK) {
					fadeOutTo = FADE_OUT_TO_BACK;
					fadeOutTimer = FADE_OUT_MAX;
					Vector3 scrollPos = Camera.main.transform.position;
					Vector3 fadePos = Fade.transform.position;
					fadePos.y = scrollPos.y;
					Fade.transform.position = fadePos;
					Fade.SetActive(true);
				}
				buttonAnimationTimer = 0f;
				buttonAnimationType = 0;
			}
		}

		if (isGameOverWindowAnimation) {
			Vector3 start = gameOverWindowAnimationStartPosition;
			start.y += GAME_OVER_WINDOW_ANIMATION_SPEED * Time.deltaTime;
			// Lerp with t = 12.5 * deltaTime toward a point 12.5 * deltaTime higher gives a step
			// of (12.5 * deltaTime)^2. At deltaTime 0.016 that is 0.2^2 = 0.04 units per frame;
			// Lerp clamps t at 1.
			start = Vector3.Lerp(gameOverWindowAnimationStartPosition, start, GAME_OVER_WINDOW_ANIMATION_SPEED * Time.deltaTime);
			float delta = start.y - gameOverWindowAnimationStartPosition.y;
			gameOverWindowAnimationStartPosition = start;
			// Any overshoot is removed from delta, so the buttons, labels and digits stop level
			// with the window.
			if (gameOverWindowAnimationStartPosition.y >= gameOverWindowAnimationEndPosition.y) {
				delta -= gameOverWindowAnimationStartPosition.y - gameOverWindowAnimationEndPosition.y;
				gameOverWindowAnimationStartPosition.y = gameOverWindowAnimationEndPosition.y;
				isGameOverWindowAnimation = false;
				// The end-of-level enemy and item animations start only if the camera is exactly
				// at y 0.
				if (Camera.main.transform.position.y == 0) {
					isGameOverEnemiesAnimation = true;
					isGameOverItemsAnimation = true;
				}
			}
			gameOverWindow.transform.position = gameOverWindowAnimationStartPosition;
			// Buttons, labels and digits move by the same delta as the window, so the whole group
			// keeps its layout.
			Vector3 buttonPosition = ButtonBack.transform.position;
			buttonPosition.y += delta;
			ButtonBack.transform.position = buttonPosition;
			buttonPosition = ButtonPlay.transform.position;
			buttonPosition.y += delta;
			ButtonPlay.transform.position = buttonPosition;
			for (int i = 0; i < gameOverWindowTexts.Length; i++) {
				if (gameOverWindowTexts[i]) {
					buttonPosition = gameOverWindowTexts[i].transform.position;
					buttonPosition.y += delta;
					gameOverWindowTexts[i].transform.position = buttonPosition;
				}
			}
			for (int i = 0; i < gameOverWindowNumbers.Length; i++) {
				if (gameOverWindowNumbers[i]) {
					buttonPosition = gameOverWindowNumbers[i].transform.position;
					buttonPosition.y += delta;
					gameOverWindowNumbers[i].transform.position = buttonPosition;
				}
			}
		}

		// Results fade-in: alpha rises as 1 - timer at 1.5 per second, about 0.67 seconds, on the
		// window, labels, digits and buttons.
		if (gameOverWindowFadeInTimer != 0) {
			gameOverWindowFadeInTimer -= GAME_OVER_WINDOW_FADE_IN_SPEED * Time.deltaTime;
			if (gameOverWindowFadeInTimer < 0) {
				gameOverWindowFadeInTimer = 0;
			}
			Color alpha = gameOverWindow.GetComponent<SpriteRenderer>().color;
			alpha.a = GAME_OVER_WINDOW_FADE_IN_START - gameOverWindowFadeInTimer;
			gameOverWindow.GetComponent<SpriteRenderer>().color = alpha;
			for (int i = 0; i < gameOverWindowTexts.Length; i++) {
				if (gameOverWindowTexts[i]) {
					alpha = gameOverWindowTexts[i].GetComponent<SpriteRenderer>().color;
					alpha.a = GAME_OVER_WINDOW_FADE_IN_START - gameOverWindowFadeInTimer;
					gameOverWindowTexts[i].GetComponent<SpriteRenderer>().color = alpha;
				}
			}
			for (int i = 0; i < gameOverWindowNumbers.Length; i++) {
				if (gameOverWindowNumbers[i]) {
					alpha = gameOverWindowNumbers[i].GetComponent<SpriteRenderer>().color;
					alpha.a = GAME_OVER_WINDOW_FADE_IN_START - gameOverWindowFadeInTimer;
					gameOverWindowNumbers[i].GetComponent<SpriteRenderer>().color = alpha;
				}
			}
			alpha = ButtonBack.GetComponent<Image>().color;
			alpha.a = GAME_OVER_WINDOW_FADE_IN_START - gameOverWindowFadeInTimer;
			ButtonBack.GetComponent<Image>().color = alpha;
			alpha = ButtonPlay.GetComponent<Image>().color;
			alpha.a = GAME_OVER_WINDOW_FADE_IN_START - gameOverWindowFadeInTimer;
			ButtonPlay.GetComponent<Image>().color = alpha;
		}

		// Explodes one enemy per frame in array order, skipping destroyed entries. The explosion
		// sound plays only if enemy 0 still exists.
		if (isGameOverEnemiesAnimation) {
			if (enemies[gameOverEnemiesAnimationTimer]) {
				if (gameOverEnemiesAnimationTimer == 0) {
					soundManager.PlayExplosionSfx();
				}
				Enemy enemy = enemies[gameOverEnemiesAnimationTimer].GetComponent<Enemy>();
				enemy.Explode();
			}
			gameOverEnemiesAnimationTimer++;
			if (gameOverEnemiesAnimationTimer == enemies.Length) {
				gameOverEnemiesAnimationTimer = 0;
				isGameOverEnemiesAnimation = false;
			}
		}

		// Sets the animator's EndState flag on one item per frame, skipping destroyed items.
		if (isGameOverItemsAnimation) {
			if (items[gameOverItemsAnimationTimer]) {
				Animator itemAnimator = items[gameOverItemsAnimationTimer].GetComponent<Animator>();
				itemAnimator.SetBool("EndState", true);
			}
			gameOverItemsAnimationTimer++;
			if (gameOverItemsAnimationTimer == items.Length) {
				gameOverItemsAnimationTimer = 0;
				isGameOverItemsAnimation = false;
			}
		}

		// The first mouse release while IDLE places the hero at the tapped x, keeping its current
		// y, and sets the first scroll threshold half the level height above the hero.
		if (Input.GetMouseButtonUp(0) && state == STATE_IDLE) {
			Vector2 position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
			Hero heroHero = hero.GetComponent<Hero>();
			Vector3 heroNewPosition = heroHero.GetPosition();
			heroNewPosition.x = position.x;
			// Clamps x between the centre of column 1 and the centre of column width-2, keeping
			// the hero out of the side wall columns.
			if (heroNewPosition.x < tilemapBottomLeft.x + tileSize.x) {
				heroNewPosition.x = tilemapBottomLeft.x + tileSize.x;
			}
			if (heroNewPosition.x > tilemapTopRight.x - tileSize.x * 2) {
				heroNewPosition.x = tilemapTopRight.x - tileSize.x * 2;
			}
			heroHero.Init(heroNewPosition);
			cameraChangePosition = heroNewPosition.y + screenHeight / 2f;
			state = STATE_RUN;
		}
	}
}
