/*
 * Declares three plain enums; each member gets an implicit int value counting up from zero, so
 * each enum's first member is its default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Controls;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels;

public enum DiagnosticSeverity { Ok, Warning, Problem, NoData }

public enum FlashResultSeverity { None, Success, Warning, Failure }

public enum RadioCalChannelVerdict { Usable, NoSignal, TooLittleTravel }
