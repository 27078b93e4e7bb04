namespace GcsX.Views;

public enum MapLayerType { Street, Satellite, Hybrid }

public enum MapProvider { Google, Bing, OSM, OSM_HOT, VWorld, Esri, CartoDB_Dark, CartoDB_Light, CartoDB_Voyager, USGS_Topo }
