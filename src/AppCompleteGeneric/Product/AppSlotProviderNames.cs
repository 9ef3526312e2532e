// The older files (CommonServer, the watch loop, the A*_PMPWCF services) name the slot providers
// without their slot namespace, while the Web API controllers name them as APP_A0.A0_PMP etc.
// These aliases let both forms name the one class of each slot.
global using A0_PMP = AppCompleteGeneric.APP_A0.A0_PMP;
global using A1_PMP = AppCompleteGeneric.APP_A1.A1_PMP;
global using A2_PMP = AppCompleteGeneric.APP_A2.A2_PMP;
