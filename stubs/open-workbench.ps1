# Stand-in for the helper that the website connection setup installs beside the launcher.
# The real one opens the workbench, a host program not rebuilt here; this one names the root it opens.
param([string]$WorkbenchRoot)
Write-Output "opening workbench at $WorkbenchRoot"
